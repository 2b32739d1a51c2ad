using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Функции работы непосредственно с базой данных
/// </summary>
public partial class RatificationRepository
{

	#region STEP
	
	
	/// <summary>
	/// Cоздать новый шаг и обновить старый (В случае если это единственный/последний шаг)
	/// </summary>
	/// <param name="newStepData"></param>
	/// <returns></returns>
	public async Task<bool?> ContinueStep(RatProcStepView newStepData, CancellationToken ct = default)
	{
		//Поиск автора нового шага
		await _usersService.GetUser(newStepData.AuthorUid.GetValueOrDefault(), ct);

		// FirstAsync throws when the old step or its process is not found, which lands in the
		// catch and rolls back.
		using var transaction = _sphereContext.Database.BeginTransaction();
		try
		{
			//Создание нового шага на основе старого
			RatProcessStep newStep = await _sphereContext.RatProcessStep
				.AsNoTracking()
				.Where(s => s.Uid == newStepData.Uid)
				.Select(s => new RatProcessStep
				{
					ProcUid = s.ProcUid,
					DateAdd = DateTime.Now,
					AuthorUid = newStepData.AuthorUid,
					OrderFlow = s.OrderFlow,
					Name = newStepData.Name,
					StateId = 1,
					InitiatorUid = s.InitiatorUid,
					ResponsibleUid = s.ResponsibleUid,
					BlockTypeId = s.BlockTypeId,
					Resolution = null,
					DateClose = null,
					AcceptorUid = s.AcceptorUid,
					DateRead = null,
					DateEnd = newStepData.DateEnd,
					DateStepReceived = DateTime.Now,
					TypeId = s.TypeId,
					Iscontinued = s.Iscontinued,
					IsLastStep = s.IsLastStep,
					ParentStepUid = s.ParentStepUid,
					StepTag = s.StepTag,
					TempTimeLeftToRespond = s.TempTimeLeftToRespond,
					TempTimePassedFromBeginning = s.TempTimePassedFromBeginning,
					ToRatificationList = s.ToRatificationList,
					UsersBefore = s.UsersBefore,
					WaitForAll = s.WaitForAll
				})
				.FirstAsync(ct);
			
			//Добавление нового шага в базу и сохранение
			await _sphereContext.RatProcessStep.AddAsync(newStep, ct);
			// Saved before the responsibles are read so that newStep.Uid is filled in from the
			// database; the responsible copies take their StepUid from it.
			await _sphereContext.SaveChangesAsync(ct);

			//Поиск получателей нового шага
			RatProcessStepXtResponsiblelist[] responsibles = await _sphereContext.RatProcessStepXtResponsiblelist
				.AsNoTracking()
				.Where(x => x.StepUid == newStepData.Uid)
				.Select(r => new RatProcessStepXtResponsiblelist
				{
					DaysToRespond = r.DaysToRespond,
					HoursToRespond = r.HoursToRespond,
					DisplayTxt = r.DisplayTxt,
					IsCurrentlyInWork = false,
					ResponsibleUid = r.ResponsibleUid,
					StepUid = newStep.Uid.GetValueOrDefault(),
					SubOrderFlow = r.SubOrderFlow,
					TimeToRespond = r.TimeToRespond
				})
				.ToArrayAsync(ct);

			// These copies are only added to the context here; they are written by the second
			// SaveChangesAsync, not by the one above.
			await _sphereContext.RatProcessStepXtResponsiblelist
				.AddRangeAsync(responsibles, ct);

			
			//Меняем состояние старого шага на отработанный
			RatProcessStep temp = new RatProcessStep
			{
				Id = newStepData.Id.GetValueOrDefault(),
				Uid = newStepData.Uid
			};
			//Прикрепления шага для изменения (чтобы вручную для элемента устанавливать что поле изменено)
			_sphereContext.RatProcessStep.Attach(temp);
			// Only Id and Uid are set on this stub, so marking Iscontinued alone as modified keeps
			// the UPDATE from overwriting the old step's other columns with defaults.
			temp.Iscontinued = true;
			
			//Прикрипление интересующего поля к изменению
			_sphereContext.Entry(temp).Property(x => x.Iscontinued).IsModified = true;
			
			
			//Поиск процесса согласования
			RatProcess ratProcess = await _sphereContext.RatProcess
				.AsNoTracking()
	 			.Where(p => p.Uid == newStep.ProcUid)
	 			.Select(x=>new RatProcess{Uid = x.Uid, Id=x.Id, StateId = x.StateId} )
				.FirstAsync(ct);
			
			//Прикрепления процесса согласования для изменения 
			 _sphereContext.RatProcess.Attach(ratProcess);
			 //Присвоение результата
			 ratProcess.StateId = ratProcess.StateId > 2 ? 2 : ratProcess.StateId;
			 //Установка изменения у поля
			 _sphereContext.Entry(ratProcess).Property(x => x.StateId).IsModified = true;

			//Сохранение
			await _sphereContext.SaveChangesAsync(ct);
			
			// Committing only after both SaveChangesAsync calls makes the new step, its copied
			// responsibles, the continued flag and the capped process state land together; an
			// exception before this point rolls all of them back.
			transaction.Commit();
			return true;
		}
		catch (Exception e)
		{
			// Callers get null rather than an exception, so they must treat null as failure and
			// true as success.
			_logger.LogError(e, $"Ошибка продолжения шага процесса согласования {newStepData.Uid}");
			transaction.Rollback();
			return null;
		}
	}
	

	#endregion

}
