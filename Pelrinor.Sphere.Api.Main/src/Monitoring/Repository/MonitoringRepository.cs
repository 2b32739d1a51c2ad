/*
 * Reads and writes three kinds of audit records (object changes, user activity and document
 * activity) through one scoped EF Core context. Read methods query without tracking and return
 * arrays, while add methods reset the key, insert the entity and save at once. Every method
 * catches any exception, cancellation included, logs it and returns null, so callers must treat
 * null as failure, distinct from an empty result. GetDocActions also fills display fields on the
 * loaded rows: user names from UsersService and action names from enum descriptions.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.ModelsAudit;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;

namespace Pelrinor.Sphere.Api.Main.Services.Monitoring.Repository
{
    /// <summary>
    /// Репозиторий для работы с мониторингом
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class MonitoringRepository
    {
        /// <summary>
        /// Контекст базы данных
        /// </summary>
        private readonly sphere_auditContext _sphereContext;
        /// <summary>
        /// Used only by GetDocActions, to resolve user display names from the user ids on document
        /// activity rows.
        /// </summary>
        private readonly UsersService _usersService;
        private readonly ILogger<MonitoringRepository> _logger;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="sphereContext">Контекст базы данных</param>
        public MonitoringRepository(sphere_auditContext sphereContext, UsersService usersService, ILogger<MonitoringRepository> logger)
        {
            _sphereContext = sphereContext;
            _usersService = usersService;
            _logger = logger;
        }

        /// <summary>
        /// Получить список изменений для объекта
        /// </summary>
        /// <param name="objUid"></param>
        /// <param name="ct"></param>
        public async Task<IEnumerable<AppObjectChange>?> GetChangesForObject(Guid objUid, CancellationToken ct)
        {
            try
            {
                // Unlike the array variant, rows come back in no specified order.
                var changes = await _sphereContext.AppObjectChange
                .AsNoTracking()
                .Where(x => x.ObjUid == objUid)
                .ToArrayAsync(ct);

                return changes;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка изменений для объекта");
                // Null here means the query failed; an object with no changes yields an empty
                // array instead.
                return default;
            }
        }

        /// <summary>
        /// Получить список изменений для объектов
        /// </summary>
        /// <param name="objUids"></param>
        /// <param name="ct"></param>
        public async Task<IEnumerable<AppObjectChange>?> GetChangesForObjectArray(Guid[] objUids, CancellationToken ct)
        {
            try
            {
                // Contains is translated into a set-membership condition in SQL; an empty objUids
                // array matches nothing and returns an empty array. Rows are sorted newest first
                // by Datesave.
                var changes = await _sphereContext.AppObjectChange
                .AsNoTracking()
                .Where(x => objUids.Contains(x.ObjUid))
                .OrderByDescending(x => x.Datesave)
                .ToArrayAsync(ct);

                return changes;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка изменений для объекта");
                return default;
            }
        }

        /// <summary>
        /// Добавить изменение объекта
        /// </summary>
        /// <param name="change"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<AppObjectChange?> AddChangeForObject(AppObjectChange change, CancellationToken ct)
        {
            // Clearing Id before Add leaves the key unset, so a caller-supplied Id is not written
            // and the value assigned on save ends up on the returned object. This runs outside the
            // try block.
            change.Id = default;
            try
            {
                _sphereContext.AppObjectChange.Add(change);
                await _sphereContext.SaveChangesAsync(ct);
                return change;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления изменения объекта");
                return default;
            }
        }

        /// <summary>
        /// Получить действия пользователя
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<MonActivity>?> GetUserActions(UserActivityFilter filter, CancellationToken ct)
        {
            try
            {
                // Each filter below is added only when its condition holds, so the final SQL
                // contains just the active predicates.
                IQueryable<MonActivity> activities = _sphereContext.MonActivity!.AsNoTracking();

                // Guid.Empty means no user filter, so activities of all users are returned.
                if (filter.UserUid != Guid.Empty)
                    activities = activities.Where(x => x.UserUid == filter.UserUid);

                // A null Start or End leaves that side of the period open. Start is inclusive; End
                // covers its whole day: an End of 15:30 becomes midnight of the next day through
                // AddDays(1).Date, so an entry at 23:59 on the End day still matches.
                activities = activities.Where(x => (filter.PeriodDates.Start == null || x.DateAdd >= filter.PeriodDates.Start!.Value) &&
                    (filter.PeriodDates.End == null || x.DateAdd < filter.PeriodDates.End!.Value.AddDays(1).Date));


                // ILike is the case-insensitive LIKE of the PostgreSQL provider; wrapping FindText
                // in % turns it into a substring search. Any % or _ inside FindText also act as
                // wildcards.
                if (!string.IsNullOrWhiteSpace(filter.FindText))
                    activities = activities.Where(x => EF.Functions.ILike(x.Name!, string.Format("%{0}%", filter.FindText)));

                return await activities.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                // The error is logged with an empty message, so only the exception text identifies
                // the failing call.
                _logger.LogError(e, "");
                return default;
            }
        }

        /// <summary>
        /// Добавить лог
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<MonActivity?> AddUserAction(MonActivity activity, CancellationToken ct)
        {
            activity.Id = default;
            try
            {
                _sphereContext.MonActivity!.Add(activity);
                await _sphereContext.SaveChangesAsync(ct);
                return activity;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return default;
            }
        }

        /// <summary>
        /// Получить записи о действиях с документом[инцидентом]
        /// </summary>
        /// <param name="docId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocActivity>?> GetDocActions(int docId, CancellationToken ct)
        {
            try
            {
                // Rows for the document are loaded untracked, so the UserName and Name values set
                // below stay on the returned objects and are not saved.
                var activities = await _sphereContext.DocActivity!
                .AsNoTracking()
                .Where(x => x.DocId == docId)
                .ToArrayAsync(ct);

                // All user ids are passed, duplicates included. If the lookup returns null or
                // nothing, UserName is left as loaded.
                var action = await _usersService.GetUsers(activities.Select(x => x.UserUid), ct);
                if (action != null && action.Any())
                {
                    foreach (var item in activities)
                    {
                        // A linear search per row; an activity whose user was not returned gets a
                        // null UserName.
                        item.UserName = action.FirstOrDefault(x => x.Uid == item.UserUid)?.Displaytxt;
                    }
                }

                foreach (var act in activities)
                {
                    // An ActionType outside the defined members of DocActivityActionType gets a
                    // null Name rather than a raw number.
                    if (!Enum.IsDefined(typeof(DocActivityActionType), act.ActionType))
                    {
                        act.Name = null;
                        continue;
                    }

                    // Boxing the value as Enum is what lets the description extension be called on
                    // it; a failed match also yields a null Name.
                    if (Enum.ToObject(typeof(DocActivityActionType), act.ActionType) is not Enum activityType)
                    {
                        act.Name = null;
                        continue;
                    }

                    act.Name = activityType.GetEnumDescription();
                }

                return activities;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return default;
            }
        }

        /// <summary>
        /// Добавить запись о действии с документом
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DocActivity?> AddDocAction(DocActivity activity, CancellationToken ct)
        {
            // The Id is reset here for the same reason as in the other add methods; a failed save
            // returns null after logging.
            activity.Id = default;
            try
            {
                _sphereContext.DocActivity!.Add(activity);
                await _sphereContext.SaveChangesAsync(ct);
                return activity;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                return default;
            }
        }
    }
}
