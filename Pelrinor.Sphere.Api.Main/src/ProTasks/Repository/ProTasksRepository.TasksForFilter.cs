/*
 * Builds a deferred, untracked query over task views with their resources, narrowing it by each
 * filter field that is set, so all active conditions combine with AND. Two flags let the
 * responsible and initiator checks match any user in the list the substitutions service returns
 * for the PRO_TASKS type, rather than the single id in the filter. Only those substitution lookups
 * are awaited here. The caller runs the returned query against the database when it enumerates it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository;

[SphereService(ServiceLifetime.Scoped)]
public partial class ProTasksRepository
{
    /// <summary>
    /// Each branch only wraps the query in another Where. If no filter field is set, the query
    /// yields every task view.
    /// </summary>
    public async Task<IQueryable<ProTaskView>> GetTasksForFilter(
        ProTaskFilter filter,
        bool includeResponsibleSubs = false,
        bool includeInitiatorSubs = false)
    {
        var query = _sphereContext.ProTaskView
            .Include(x => x.Resources)
            .AsNoTracking();

        #region filters

        if (filter.ProjectId != null)
            query = query.Where(x => x.ProjectId != null && x.ProjectId == filter.ProjectId.Value);

        // A Guid.Empty responsible id counts as unset, so it adds no condition.
        if (filter.ResponsibleUid is { } && filter.ResponsibleUid != Guid.Empty)
        {
            // Only resources whose ResourceType equals resType count as a responsible match.
            const int resType = 1;

            if (includeResponsibleSubs)
            {
                // The returned list replaces the filter id entirely, so the match depends only on
                // what GetForSubUsersList returns.
                var responsibleSubs =
                    await _substitutionsService.GetForSubUsersList(filter.ResponsibleUid.Value,
                        SubstitutionTypes.PRO_TASKS);

                query = query.Where(x => x.Resources.Any(y => y.ResourceUid != null && y.ResourceType == resType &&
                                                          responsibleSubs.Contains(y.ResourceUid!.Value)));
            }
            else
                query = query.Where(x => x.Resources.Any(y => y.ResourceUid != null && y.ResourceType == resType &&
                                                          y.ResourceUid == filter.ResponsibleUid!.Value));
        }

        // Same rule as the responsible id: a Guid.Empty initiator adds no condition.
        if (filter.InitiatorUid is { } && filter.InitiatorUid != Guid.Empty)
        {
            if (includeInitiatorSubs)
            {
                var initiatorSubs =
                    await _substitutionsService.GetForSubUsersList(filter.InitiatorUid.Value,
                        SubstitutionTypes.PRO_TASKS);

                query = query.Where(x =>
                    x.InitiatorUid != null && initiatorSubs.Contains(x.InitiatorUid!.Value));
            }
            else
                query = query.Where(x =>
                    x.InitiatorUid != null && x.InitiatorUid == filter.InitiatorUid);
        }

        // Zero or negative adds no condition; otherwise EnumExt.GetEnumList expands the number
        // into the enum values that StatusId must be among.
        if (filter.Status > 0)
        {
            var statuses = EnumExt.GetEnumList<TaskStatusEnum>(filter.Status);
            query = query.Where(x => x.StatusId != null && statuses.Contains(x.StatusId.Value));
        }

        if (filter.Progress > 0)
            query = query.Where(x => x.Progress != null && x.Progress == filter.Progress);

        if (filter.Type > 0)
        {
            var types = EnumExt.GetEnumList<TaskTypeEnum>(filter.Type);
            query = query.Where(x => x.TypeId != null && types.Contains(x.TypeId.Value));
        }

        if (filter.State > 0)
        {
            var types = EnumExt.GetEnumList<TaskStateEnum>(filter.State);
            query = query.Where(x => x.StateId != null && types.Contains(x.StateId.Value));
        }

        // Once either period bound is set, tasks without a FactDateEnd drop out.
        if (filter.PeriodDates.Start.HasValue)
            query = query.Where(x => x.FactDateEnd != null && x.FactDateEnd >= filter.PeriodDates.Start);

        // Adding one day lets tasks finished on the End day pass: an End at midnight of day D
        // admits FactDateEnd up to midnight of D+1, inclusive.
        if (filter.PeriodDates.End.HasValue)
            query = query.Where(x =>
                x.FactDateEnd != null && x.FactDateEnd <= filter.PeriodDates.End.Value.AddDays(1));

        if (filter.IsDone.HasValue)
            query = query.Where(x => x.IsDone == filter.IsDone);

        // The text is wrapped in % on both sides, so it can match anywhere in Name.
        if (!string.IsNullOrEmpty(filter.FindText))
            query = query.Where(x =>
                EF.Functions.ILike(x.Name!, string.Format(CultureInfo.InvariantCulture, "%{0}%", filter.FindText)));

        #endregion

        return query;
    }
}
