/*
 * Reads ratification data without change tracking. One method finds the processes a user is
 * involved in, and the others list process objects by object or by process. GetProcessWithTasks
 * first widens the user into a set of uids from the substitutions service plus the org units of
 * those users. It then matches that set against process authors, step responsibles and step
 * responsible lists. Every method catches any exception, logs it and returns null instead of
 * throwing, so callers must handle a null result.
 */
#region

using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using System.IO.Compression;

#endregion

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

/// <summary>
/// Поиск и запись данных
/// </summary>
public partial class RatificationRepository {

    public async Task<IEnumerable<RatProcView>> GetProcessWithTasks(Guid userUid, CancellationToken ct, int searchLimit) {
        try {
            var subst = (await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Ratification, ct)).ToList();
            // The unit uids of every listed user are appended so that steps assigned to an org
            // unit also match, which means the list mixes user and unit uids.
            var sub_units = await _sphereContext.OrgUnitUser.Where(o => subst.Contains(o.UserUid!.Value)).AsNoTracking().Select(o => o.UnitUid!.Value).ToListAsync(ct);
            subst.AddRange(sub_units);

            // A process with several steps yields one joined row per step, so the later Distinct
            // on process Id reduces them to one id per process.
            var q = _sphereContext.RatProcess.AsNoTracking().Join(_sphereContext.RatProcessStep.AsNoTracking(), rat => rat.Uid, step => step.ProcUid, (rat, step) => new {
                rat,
                step
            }).Where(
                x => (
                         x.rat.AuthorUid != null   // Замечание создано
                         && subst.Contains(x.rat.AuthorUid.Value) // Пользователь является автором замечания
                     )
                     || (
                             x.step.ResponsibleUid != null // по шагу назначен ответственный
                             && subst.Contains(x.step.ResponsibleUid.Value) // пользователь или его полномочные органы являются ответственными
                         )
                     || (x.step.RatProcessStepXtResponsiblelist.Any(s => subst.Contains(s.ResponsibleUid))) //пользователь или его полномочные органы являются одобряющими
            ).Where(_ => _.rat.IsArchive == 0).Select(h => h.rat.Id).Distinct();

            // A limit of zero or below keeps all matching ids, while a limit of 50 keeps at most
            // 50 ids.
            var ids = searchLimit > 0 ? q.Take(searchLimit) : q;

            // ids is still an unexecuted query, so it is composed into this filter and the
            // database evaluates both together as one query.
            var query2 = _sphereContext.RatProcView.AsNoTracking().Include(s => s.RatProcessXtResponsiblelist).Where(r => ids.Contains(r.Id!.Value));
            var getTask = await query2.ToArrayAsync(ct);
            return getTask;
        }

        catch (Exception ex) {
            _logger.LogError(ex, "Ошибка получения процессов с замечаниями пользователя {userUid}", userUid);
            // Null rather than an empty sequence tells the caller the lookup failed.
            return null;
        }

    }

    public async Task<IEnumerable<RatProcessObject>> GetObjects(Guid objUid, CancellationToken ct) {
        try {
            // This matches on ObjUid, while GetObjectsForRat below does the same lookup on
            // ProcUid.
            var getRatObjs = await _sphereContext.RatProcessObject.AsNoTracking().Where(o => o.ObjUid == objUid).ToArrayAsync(ct);
            return getRatObjs;
        }

        catch (Exception ex) {
            _logger.LogError(ex, "Ошибка получения объектов согласования для объекта {objUid}", objUid);
            return null;

        }

    }

    public async Task<IEnumerable<RatProcessObject>> GetObjectsForRat(Guid procUid, CancellationToken ct) {
        try {
            var getRatObjs = await _sphereContext.RatProcessObject.AsNoTracking().Where(o => o.ProcUid == procUid).ToArrayAsync(ct);
            return getRatObjs;
        }

        catch (Exception ex) {
            _logger.LogError(ex, "Ошибка получения объектов согласования для замечания {procUid}", procUid);
            return null;

        }
    }

}
