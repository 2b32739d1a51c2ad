/*
 * Holds the database context and logger that the other parts of this repository also use, and
 * provides read queries for receipts and remains plus a direct correction insert. Each read
 * projects untracked daily or raw report rows into API objects, turns each stored date into a
 * DateTime at midnight, and passes the query to the lazy-load helpers.
 */
using Microsoft.EntityFrameworkCore;
using Pelrinor.Sphere.Api.LazyLoad;
using System.Data;
using System.Linq.Expressions;
using Microsoft.Extensions.Primitives;
using System.Xml.Linq;
using Pelrinor.Sphere.Api.Data.Models;
using System.Linq;
using Pelrinor.Sphere.Api.Data.Context;
using System;
using Pelrinor.Sphere.Api.Data.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using System.Collections.Generic;
namespace Pelrinor.Sphere.Api.Main.Services.ProductionPlanning.Repository
{
	[SphereService(ServiceLifetime.Scoped)]
	public partial class ProductionPlanningRepository
	{
		/// <summary>
		/// One context instance serves every call on this repository object, so entities one method
		/// adds or tracks are still tracked in later calls.
		/// </summary>
		private readonly sphereContext _sphereContext;
		private readonly ILogger<ProductionPlanningRepository> _logger;

		public ProductionPlanningRepository( sphereContext sphereContext, ILogger<ProductionPlanningRepository> logger)
		{
			_sphereContext = sphereContext;
			_logger = logger;
		}

		public async Task<IEnumerable<Data.ProductionPlanning.PpReceipt>> GetReceiptsLazy(
			Data.Extensions.LazyLoadArgs args,
			CancellationToken ct)
		{
			// Order comes from the plan that owns the component's kit, and Code from the
			// component's product.
			return await _sphereContext.PpDailyRaport.AsNoTracking()
				.Select(x => new Data.ProductionPlanning.PpReceipt
				{
					Id = x.Id,
					Order = x.KitComp.Kit.ProdPlan.OrderNumber,
					Code = x.KitComp.Product.Code,
					Count = x.Count,
					Date = x.Date.ToDateTime(TimeOnly.MinValue)

				})
				.LazyLoadAsync(args, ct);
		}

		public async Task<IEnumerable<Data.ProductionPlanning.PpRemain>> GetRemainsLazy(
			Data.Extensions.LazyLoadArgs args,
			CancellationToken ct)
		{
			return await _sphereContext.PpRawRaport.AsNoTracking().Select(x => new Data.ProductionPlanning.PpRemain
			{
				Id = x.Id,
				Code = x.Code,
				Count = x.Count,
				Date = x.Date.ToDateTime(TimeOnly.MinValue)
			}).LazyLoadAsync(args, ct);
		}

		public async Task<int?> GetReceiptsCount(Data.Extensions.LazyLoadArgs args, CancellationToken ct)
		{
			var count = await _sphereContext.PpDailyRaport.AsNoTracking().Select(x => new Data.ProductionPlanning.PpReceipt
			{
				Order = x.KitComp.Kit.ProdPlan.OrderNumber,
				Code = x.KitComp.Product.Code,
				Count = x.Count,
				Date = x.Date.ToDateTime(TimeOnly.MinValue)
			})
			.LazyGetCountAsync(args, ct);
			return count;

		}

		/// <summary>
		/// Unlike SaveCorrection, this keeps the caller's Date and lets a failed save throw, so
		/// true is returned only after the save completes.
		/// </summary>
		public async Task<bool> AddCorr(PpCorrection corr, CancellationToken ct)
		{
			_sphereContext.PpCorrection.Add(corr);
			await _sphereContext.SaveChangesAsync(ct);
			return true;
		}
	}
}
