using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Models.Enums;
using Pelrinor.Sphere.Api.Main.Services.Docs.Documents.Auto.Model;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Dictionary;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Enum;
using Pelrinor.Sphere.Api.Main.Services.Ratification.Repository.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Репозиторий данных для работы с согласованием
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class RatificationRepository
{
    /// <summary>
    /// Получить объекты согласования
    /// </summary>
    /// <param name="procUid">Uid согласования</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Объекты согласования</returns>
    public async Task<IEnumerable<RatProcessObject>?> GetProcObjects(Guid procUid, CancellationToken ct)
    {
        try
        {
            // AsNoTracking returns detached objects; changing them has no effect on the next
            // SaveChanges.
            var procObjs = await _sphereContext.RatProcessObject
                .AsNoTracking()
                .Where(o => o.ProcUid == procUid)
                .ToArrayAsync(ct);

            return procObjs;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения объектов согласования для процесса {procUid}");
            // null means the read failed, which is distinct from an empty array when the process
            // has no objects.
            return null;
        }
    }

    /// <summary>
    /// Удалить процесс алгоритма Ratification
    /// </summary>
    /// <param name="procUid">Uid процесса согласования</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<bool?> DeleteProcess(Guid procUid, CancellationToken ct)
    {
        try
        {
            // A Uid with no matching process removes nothing and still returns true. null is
            // returned only when the delete throws.
            _sphereContext.RatProcess.RemoveRange(_sphereContext.RatProcess.Where(x => x.Uid == procUid));

            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления процесса {procUid}");
            return null;
        }
    }

    /// <summary>
    /// Удалить шаг алгоритма Ratification
    /// </summary>
    /// <param name="stepUid">Uid этапа</param>
    /// <param name="ct">Токен отмены</param>
    public async Task<bool?> DeleteProcessStep(Guid stepUid, CancellationToken ct)
    {
        try
        {
            // As with DeleteProcess, a missing step still yields true.
            _sphereContext.RatProcessStep.RemoveRange(_sphereContext.RatProcessStep.Where(x => x.Uid == stepUid));

            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления шага {stepUid}");
            return null;
        }
    }

    /// <summary>
    /// Старт процесса согласования
    /// </summary>
    public async Task<RatProcView?> StartProcess(Guid procUid, Guid userUid, Guid docVersUid, Guid objUid,
        CancellationToken ct)
    {
	    RatProcessStep[] steps;

	    try
	    {
		    steps = await _sphereContext.RatProcessStep.Where(x => x.ProcUid == procUid)
			    .ToArrayAsync(cancellationToken: ct);
	    }
	    catch (Exception e)
	    {
		    _logger.LogError(e, $"Ошибка получения этапов по процессу {procUid}");
		    return null;
	    }

	    // Single throws unless exactly one step has order 0, status Created and type Start. It
	    // sits outside both try blocks, so a process already started or lacking a start step
	    // raises to the caller instead of being logged and returning null.
	    var stepUid =
		    steps.Single(x => x is { OrderNum: 0, Status: (int)ProcStepStatus.Created, StepType: (int)StepAlgorithm.Start })
			    .Uid;

	    try
	    {
		    var processInfo =
			    await _sphereContext.RatProcess.SingleOrDefaultAsync(x => x.Uid == procUid, cancellationToken: ct);

		    var author = await _sphereContext.SecUser.AsNoTracking()
			    .SingleOrDefaultAsync(x => x.Uid == userUid, cancellationToken: ct);

		    await CreateProcObject(objUid, procUid, userUid, ct);

		    // This is the tracked instance loaded above, so the status change below is persisted
		    // by SaveChangesAsync.
		    var step = steps.Single(x => x.Uid == stepUid);

		    step.Status = (int)ProcStepStatus.Complited;
		    step.DtEnd = DateTime.UtcNow;
		    step.IsInFuture = false;

		    // The start step must be saved as completed before NextProcStateCheck, which receives
		    // the same steps array and the updated step.
		    await _sphereContext.SaveChangesAsync(ct);

		    // procUid is reassigned only for the log message in the catch; when the process is
		    // missing it keeps the passed value.
		    procUid = processInfo?.Uid ?? procUid;

		    await NextProcStateCheck(steps, step, ct);

		    // The null-forgiving operator does not guard anything: a missing process throws
		    // NullReferenceException here, after the start step has already been saved as
		    // completed. The catch then logs it and returns null with that change kept.
		    if (processInfo!.IsToSaveHist is true)
		    {
			    await SaveCurrentActionInHistAsync(processInfo, step.Uid, author, ct);
		    }

		    // The view gets a fresh Uid on each call, so it does not identify any stored row.
		    return new RatProcView
		    {
			    Uid = Guid.NewGuid(),
			    ActCode = step.ActCode is not null ? (long)step.ActCode : default,
			    ActName = step.ActName,
			    AdmonitionCount = 0,
			    AlgorithmVersion = processInfo?.AlgorithmVersion,
			    Author = author!.PersonFullName,
			    AuthorUid = author.Uid,
			    AuthorUser = author.UserName,
			    AuthorUserICS = author.UserIcs,
			    AuthorUserType = author.UserType is not null ? (long)author.UserType : null,
			    AuthorUserWorkplace = author.UserWorkplace,
			    Comment = null,
			    DocCode = processInfo?.DocCode,
			    DocName = processInfo!.DocName,
			    DocUid = processInfo.DocUid,
			    DocVersUid = processInfo.DocVersUid,
			    DtCreate = processInfo.DtCreate,
			    DtDocCreate = processInfo.DtVersCreate,
			    DtEnd = null,
			    DtStart = processInfo.DtCreate,
			    FileSize = processInfo.FileSize,
			    Message = processInfo.Message,
			    FileUid = processInfo.FileUid,
			    FileName = processInfo.FileName,
			    FileExt = processInfo.FileExt,
			    FileMask = processInfo.FileMask,
			    ParentFileName = processInfo.ParentFileName,
			    ParentFileUid = processInfo.ParentFileUid,
			    ParentProcUid = processInfo.ParentProcUid,
			    Manual = processInfo.Manual,
			    Mvto = processInfo.Mvto,
			    ObjAccessLevel = processInfo.ObjAccessLevel,
			    ObjCode = processInfo.ObjCode,
			    ObjName = processInfo.ObjName,
			    ObjUid = processInfo.ObjUid
		    };
	    }
	    catch (Exception e)
	    {
		    _logger.LogError(e, $"Ошибка старта согласования {procUid}");
		    return null;
	    }
    }
}
