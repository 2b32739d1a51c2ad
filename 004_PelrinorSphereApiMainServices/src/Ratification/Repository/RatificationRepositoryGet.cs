using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
    
    /// <summary>
    /// Получение процесса согласования по id
    /// </summary>
    public async Task<RatProcView> Get(int id, CancellationToken ct = default)
    {
        try
        {
            // The responsible list is loaded with the process; null means either not found or a
            // logged failure.
            return await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(r=>r.RatProcessXtResponsiblelist)
                .FirstOrDefaultAsync(x => x.Id == id, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процесса согласования {id}");
            return null;
        }
    }

    /// <summary>
    /// Получение процесса согласования по uid
    /// </summary>
    public async Task<RatProcView> Get(Guid uid, CancellationToken ct = default)
    {
        try
        {
            return await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(r=>r.RatProcessXtResponsiblelist)
                .FirstOrDefaultAsync(x => x.Uid == uid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процесса согласования {uid}");
            return null;
        }
    }


    /// <summary>
    /// Получить список замечаний для процесса согласования
    /// </summary>
    public async Task<IEnumerable<RatProcessAdmonition>> GetAdmonitions(Guid procUid, CancellationToken ct = default)
    {
        try
        {
            // Returns all remarks of the process; an unknown process gives an empty array, while
            // null signals a logged failure.
            return await _sphereContext.RatProcessAdmonition.AsNoTracking().Where(a => a.ProcUid == procUid)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения замечаний для процесса {procUid}");
            return null;
        }
    }

    
    /// <summary>
    /// Finds the process whose responsible list holds the given step; null when no process has it
    /// or the query fails.
    /// </summary>
    public async Task<RatProcView> GetByAction(Guid stepUid, CancellationToken ct = default)
    {
        try
        {
            return await _sphereContext.RatProcView
                .AsNoTracking()
                .Include(r=>r.RatProcessXtResponsiblelist)
                .FirstOrDefaultAsync(x =>x.RatProcessXtResponsiblelist.Any(r=>r.RatProcessActionUid == stepUid), ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения процесса согласования {stepUid}");
            return null;
        }
    }

    /// <summary>
    /// Returns the planned work end date of the document at its current notify stage, or null when
    /// none is set.
    /// </summary>
    public async Task<DateTime?> GetObjDocPlanEndWork(Guid ratObjUid, CancellationToken ct = default)
    {
        var stage = Pelrinor.Sphere.Api.Services.Documents.Helpers.GetStage4Notify(_sphereContext, ratObjUid);
        // Without a stage to notify there is no plan date to look up, so null is returned before
        // querying.
        if (stage == null) return null;
        
        // Only a record for the same stage with the entered data type and a non-null plan date
        // counts; the first such match wins.
        var rdoc = await _sphereContext.RatDoc.FirstOrDefaultAsync(q => q.ObjUid == ratObjUid && q.Stage == stage && q.TypeData == (int)Enums.ActionDataType.Введен
                                                                    && q.PlanDate != null, ct);
        return rdoc?.PlanDate;
    }
}
