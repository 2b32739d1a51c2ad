/*
 * Writes changes to an existing payment-fact record through the shared database context. It
 * returns the saved entity, or null when the Id is not positive or saving throws.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository
{
	public partial class ContractsRepository
	{
		public async Task<OblProfit?> UpdateProfitAsync(OblProfit profit, CancellationToken ct)
		{
			if (profit.Id <= 0)
			{
				return null;
			}

			try
			{
				_sphereContext.OblProfit.Update(profit);

				await _sphereContext.SaveChangesAsync(ct);

				// Detaching stops the context from tracking this instance, so a later update of
				// the same key with another instance does not clash.
				_sphereContext.Entry(profit).State = EntityState.Detached;

				return profit;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, $"Ошибка обновления записи о факте оплаты {profit.Id}");
			}

			return null;
		}

	}
}
