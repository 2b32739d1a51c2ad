/*
 * Overwrites a SOUT record with the data of the SOUT record for its previous workplace, logs that
 * change, and updates the four permission flags of a SOUT right. EditSout does its reads and write
 * inside one transaction. Both methods detach what they saved, read the row back untracked, and
 * return it. They return null when a record is missing or any exception is thrown.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
	/// <summary>
	/// Редактирование СОУТ
	/// </summary>
	/// <param name="soutId">Идентификатор редактируемого СОУТ</param>
	/// <param name="authorUid">UID партнера, который редактирует запись</param>
	/// <param name="ct"></param>
	/// <returns></returns>
	public async Task<LpSoutView?> EditSout(int soutId, Guid authorUid, CancellationToken ct)
	{
		try
		{
			LpSoutView? oldSout;
			LpSout? newSout;

			// Everything up to the change log runs in this transaction, and an exception disposes
			// it uncommitted, so the overwrite is rolled back.
			await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

			oldSout = await _sphereContext.LpSoutView
				.AsNoTracking()
				.FirstOrDefaultAsync(x => x.Id == soutId, ct);

			// The previous workplace is required because that workplace's SOUT row supplies the
			// new data.
			if (oldSout == null || oldSout.PrevWorkplaceId == null)
			{
				_logger.LogWarning("Ошибка обновления СОУТ. Не найдена запись СОУТ или нет информации о прошлом месте работы");
				return null;
			}

			newSout = await _sphereContext.LpSout
				.AsNoTracking()
				.FirstOrDefaultAsync(x => x.WorkplaceId == oldSout.PrevWorkplaceId, ct);

			if (newSout == null)
			{
				_logger.LogWarning("Ошибка обновления СОУТ. Не найдена запись СОУТ с прошлого места работы");
				return null;
			}

			//Меняем местами данные
			newSout.Id = oldSout.Id;
			newSout.WorkplaceId = oldSout.WorkplaceId;
			newSout.PrevWorkplaceId = oldSout.PrevWorkplaceId;
			newSout.HasChanges = oldSout.HasChanges;

			// The loaded row keeps its own content but now carries the edited record's Id,
			// workplace, previous workplace and change flag. Since it was read untracked, Update
			// marks every column modified, and the previous workplace's data is written into the
			// edited record while the source row stays unchanged.
			var entry = _sphereContext.LpSout.Update(newSout);
			await _sphereContext.SaveChangesAsync(ct);
			// Detaching stops the context from tracking this instance after the save.
			entry.State = EntityState.Detached;
			
			// FirstAsync throws if the row is absent, which ends in the catch and a null result.
			var newEditedSout = await _sphereContext.LpSoutView
				.AsNoTracking()
				.FirstAsync(x => x.Id == newSout.Id, ct);
		

			// The log receives the view row as it was before the overwrite and the row read back
			// after it.
			await AddSoutChangeLog(oldSout, newEditedSout, LpChangeProviderTypes.Partner, authorUid);

			await transaction.CommitAsync(ct);
			return newEditedSout;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Ошибка редактирования оценки условий труда");
			return null;
		}
	}
	
	public async Task<SoutRight?> UpdateRight(SoutRight right, CancellationToken ct)
	{
		try
		{
			var soutRightExists = await _sphereContext.LpSoutRight
				.AsNoTracking()
				.AnyAsync(x => x.Id == right.Id, ct);

			// A missing Id returns null before any write is tried.
			if (!soutRightExists)
				return null; //Не нашли запись

			var soutRight = new LpSoutRight()
			{
				Id = right.Id,
				CanRead = right.CanRead,
				CanWrite = right.CanWrite,
				CanWriteProffRisk = right.CanWriteProffRisk,
				CanDelete = right.CanDelete
			};

			// The stub holds only the Id and four flags, and only those four properties are marked
			// modified. The UPDATE therefore sets just these columns, and OrgBranchId and other
			// columns keep their stored values.
			_sphereContext.LpSoutRight.Attach(soutRight);
			_sphereContext.Entry(soutRight).Property(x => x.CanRead).IsModified = true;
			_sphereContext.Entry(soutRight).Property(x => x.CanWrite).IsModified = true;
			_sphereContext.Entry(soutRight).Property(x => x.CanWriteProffRisk).IsModified = true;
			_sphereContext.Entry(soutRight).Property(x => x.CanDelete).IsModified = true;

			await _sphereContext.SaveChangesAsync(ct);
			_sphereContext.Entry(soutRight).State = EntityState.Detached;

			// The read-back projection also fills the organisation branch's id, name and address
			// from the related row.
			var result = await _sphereContext.LpSoutRight
				.AsNoTracking()
				.Where(x => x.Id == soutRight.Id)
				.Select(x => new SoutRight()
				{
					Id = x.Id,
					OrgBranch = new LpOrgBranch()
					{
						Id = x.OrgBranchId,
						Name = x.OrgBranch.Name,
						Address = x.OrgBranch.Address
					},
					CanRead = x.CanRead,
					CanWrite = x.CanWrite,
					CanWriteProffRisk = x.CanWriteProffRisk,
					CanDelete = x.CanDelete
				})
				.FirstAsync(ct);

			return result;
		}
		catch (Exception e)
		{
			_logger.LogError(e, $"Ошибка обновления права {right.Id}");
			return null;
		}
	}
}
