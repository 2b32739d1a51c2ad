/*
 * Reads a ratification process by integer id or by Guid, and the admonitions of a process, from
 * the shared database context without change tracking. Both process lookups load the responsible
 * list together with the view row. Any exception is logged and turned into a null result, so a
 * process lookup returns null both when nothing matches and when the query fails.
 */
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
            // FirstOrDefaultAsync yields null when no row has this id, so a null from this method
            // does not by itself mean an error.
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
            // A process with no admonitions gives an empty array, so here null comes only from the
            // catch below.
            return await _sphereContext.RatProcessAdmonition.AsNoTracking().Where(a => a.ProcUid == procUid)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения замечаний для процесса {procUid}");
            return null;
        }
    }
}
