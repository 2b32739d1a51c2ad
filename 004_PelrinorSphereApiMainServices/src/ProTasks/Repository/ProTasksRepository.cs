#pragma warning disable IDE0052 // Remove unread private members

using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Monitoring;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
#pragma warning disable IDE1006
    /// <summary>
    /// This repository is scoped, so it shares the request's DbContext. The monitoring calls below
    /// are not awaited.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class ProTasksRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly MonitoringService _monitoringService;
        private readonly SubstitutionsService _substitutionsService;
        private readonly ILogger<ProTasksRepository> _logger;

        public ProTasksRepository(sphereContext sphereContext, MonitoringService monitoringService, SubstitutionsService substitutionsService,
            ILogger<ProTasksRepository> logger)
        {
            _sphereContext = sphereContext;
            _substitutionsService = substitutionsService;
            _monitoringService = monitoringService;
            _logger = logger;
        }

        #region Запросы

        /// <summary>
        /// Количество открытых задач.
        /// </summary>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Количество открытых задач.</returns>
        public async Task<int?> GetAllOpenTaskRecordsCountAsync(CancellationToken ct)
        {
            var query = GetQueryOpenTasksForAdmin(_sphereContext);

            return await query.CountAsync(ct);
        }

        /// <summary>
        /// Задачи, которые в рассмотрении администратора.
        /// </summary>
        /// <param name="args">Фильтры аргументов для страницы задач администратора.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задачи, которые в рассмотрении администратора.</returns>
        public async Task<IEnumerable<ProTaskView>> GetOpenTasksForAdminLazy(LazyLoadArgs args, CancellationToken ct)
        {
            var query = GetQueryOpenTasksForAdmin(_sphereContext);

            return await query
                .FilterByLazyLoadArgs(args)
                .AsSplitQuery()
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// This query covers every task that is not done, and the count and the admin task list
        /// both use it.
        /// </summary>
        private static IQueryable<ProTaskView> GetQueryOpenTasksForAdmin(sphereContext _sphereContext) => _sphereContext
           .ProTaskView
           .AsNoTracking()
           .Include(x => x.Resources)
           .Where(x => x.IsDone == false);

        /// <summary>
        /// Заявки, которые в рассмотрении администратора.
        /// </summary>
        /// <param name="args">Фильтры аргументов для страницы заявок администратора.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Заявки, которые в рассмотрении администратора.</returns>
        public async Task<IEnumerable<ProTaskView>> GetOpenRequestsForAdminLazy(LazyLoadArgs args, CancellationToken ct)
        {
            var query = GetQueryOpenRequestsForAdmin(_sphereContext);

            return await query
                .FilterByLazyLoadArgs(args)
                .AsSplitQuery()
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Open requests must satisfy four conditions: not done, TypeId 16, StatusId not 4, and a
        /// StateId whose set bits all fall in the low nine (mask 511). Example: StateId 3 passes,
        /// since 3 &amp; 511 = 3. StateId 512 fails, since 512 &amp; 511 = 0.
        /// </summary>
        private static IQueryable<ProTaskView> GetQueryOpenRequestsForAdmin(sphereContext _sphereContext) => _sphereContext.
            ProTaskView
            .AsNoTracking()
            .Include(x => x.Resources)
            .Where(x => x.IsDone == false && 
                        x.TypeId == 16 && 
                        (x.StateId & 511) == x.StateId && 
                        x.StatusId != 4);

        /// <summary>
        /// Задача полная.
        /// </summary>
        /// <param name="taskId">Идентификатор задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задача полная.</returns>
        public async Task<ProTaskView> GetTask(int taskId, CancellationToken ct)
        {
            return await _getTaskById(_sphereContext, taskId, ct);
        }

        /// <summary>
        /// Задача полная.
        /// </summary>
        /// <param name="taskUid">Уникальный идентификатор задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задача полная.</returns>
        public async Task<ProTaskView?> GetTask(Guid taskUid, CancellationToken ct)
        {
            return await _getTaskByUid(_sphereContext, taskUid, ct);
        }

        /// <summary>
        /// Задачи проекта без подзадач.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задачи проекта без подзадач.</returns>
        public async Task<IEnumerable<ProTaskView>> GetTasks(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter);
            var data = await query.ToArrayAsync();
            return data;
        }


        /// <summary>
        /// Задачи проекта где пользователь является подписчиком / инициатором / отвечающим.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задачи проекта где пользователь является подписчиком / инициатором / отвечающим.</returns>
        public async Task<IEnumerable<ProTaskView>> GetTasksForUser(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter, includeInitiatorSubs: true, includeResponsibleSubs: true);
            var data = await query.ToArrayAsync(ct);
            return data;
        }

        /// <summary>
        /// Задачи проекта где пользователь является подписчиком / инициатором.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Задачи проекта где пользователь является подписчиком / инициатором.</returns>
        public async Task<IEnumerable<ProTaskView>> GetTasksFromUser(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter, includeInitiatorSubs: true);
            var data = await query.ToArrayAsync(ct);
            return data;
        }


        /// <summary>
        /// Просроченные задачи проекта. Где пользователь является подписчиком / инициатором.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Просроченные задачи проекта. Где пользователь является подписчиком / инициатором.</returns>
        public async Task<IEnumerable<ProTaskView>> GetExpiredTasksForUser(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter, includeInitiatorSubs: true);
            var data = await query.ToArrayAsync(ct);
            var dateTimeNow = DateTime.UtcNow;
            // Expiry is checked in memory after loading. DateEnd is treated as UTC, and only tasks
            // that are not done and have a DateEnd before now are kept. A null DateEnd never
            // counts as expired.
            return data.Where(d => d.DateEnd is not null && DateTime.SpecifyKind((DateTime)d.DateEnd, DateTimeKind.Utc) < dateTimeNow && d.IsDone == false);
        }

        /// <summary>
        /// Просроченные задачи проекта. Где пользователь является инициатором.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Просроченные задачи проекта. Где пользователь является инициатором.</returns>
        public async Task<IEnumerable<ProTaskView>> GetExpiredTasksFromUser(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter);
            var data = await query.ToArrayAsync(ct);
            var dateTimeNow = DateTime.UtcNow;
            // The same expiry rule applies here, but without the initiator or responsible
            // subscription filters.
            return data.Where(d => d.DateEnd is not null && DateTime.SpecifyKind((DateTime)d.DateEnd, DateTimeKind.Utc) < dateTimeNow && d.IsDone == false);
        }

        /// <summary>
        /// This builds the shared task query for one project. Each non-null filter field adds a
        /// condition joined by AND, and null fields are skipped. Only the search step touches the
        /// database before the query is returned.
        /// </summary>
        private async Task<IQueryable<ProTaskView>> GetTasksForFilter(ProTaskFilter filter, bool includeInitiatorSubs = false, bool includeResponsibleSubs = false)
        {
            // This is a single query that includes Subscriptions, because the conditions below
            // read them.
            var query = _sphereContext.ProTaskView
                .AsSingleQuery()
                .AsNoTracking()
                .Include(x => x.Subscriptions)
                .Where(x => x.ProjectId == filter.ProjectId);

            if (filter.CreatedAtStart is not null)
            {
                query = query.Where(x => x.DateCreated >= filter.CreatedAtStart);
            }

            if (filter.CreatedAtEnd is not null)
            {
                query = query.Where(x => x.DateCreated <= filter.CreatedAtEnd);
            }

            if (filter.UpdatedAtStart is not null)
            {
                query = query.Where(x => x.DateLastUpdate >= filter.UpdatedAtStart);
            }

            if (filter.UpdatedAtEnd is not null)
            {
                query = query.Where(x => x.DateLastUpdate <= filter.UpdatedAtEnd);
            }

            if (filter.StatusId is not null)
            {
                query = query.Where(x => x.StatusId == filter.StatusId);
            }

            if (filter.ResolutionId is not null)
            {
                query = query.Where(x => x.ResolutionId == filter.ResolutionId);
            }

            if (filter.TypeId is not null)
            {
                query = query.Where(x => x.TypeId == filter.TypeId);
            }

            if (filter.StateId is not null)
            {
                query = query.Where(x => x.StateId == filter.StateId);
            }

            if (filter.Title is not null)
            {
                query = query.Where(x => x.Title != null && x.Title.Contains(filter.Title));
            }

            if (filter.IsDone is not null)
            {
                query = query.Where(x => x.IsDone == filter.IsDone);
            }

            if (filter.DateStart is not null)
            {
                query = query.Where(x => x.DateStart >= filter.DateStart);
            }

            if (filter.DateEnd is not null)
            {
                query = query.Where(x => x.DateEnd <= filter.DateEnd);
            }

            if (filter.AuthorOrSubs is not null)
            {
                // Only non-Responsible subscriptions are matched here, so a user who is only the
                // Responsible subscriber does not count as author or subscriber.
                query = query.Where(x => x.Subscriptions.Where(s => s.TypeId != (int)SubscriptionTypeEnum.Responsible).Any(s => s.UserUid == filter.AuthorOrSubs));
            }

            if (filter.Search is not null)
            {
                // The search value is passed as a SQL parameter, with % wildcards on both sides,
                // so it matches anywhere in search_values. This query runs at once, and its ids
                // are then inlined into the main query as an IN list.
                var ids = await _sphereContext.TaskIdSearchView
                    .FromSqlRaw("select * from pro_tasks_union where search_values like {0}", $"%{filter.Search}%")
                    .AsNoTracking()
                    .Select(t => t.Id)
                    .ToArrayAsync();
                query = query.Where(x => ids.Contains(x.Id));
            }

            // Each recognised key adds its own condition, and the conditions combine with AND.
            // Unrecognised keys are ignored. A "#true" key and the "#false" key of the same mark
            // together leave no rows.
            foreach (var accountKF in filter.AccountsKeyFilter)
            {
                if (accountKF.Equals("InitiatorMark#true"))
                {
                    query = query.Where(x => x.Subscriptions.Any(s => s.TypeId == (int)SubscriptionTypeEnum.Initiator && s.UserUid == filter.UserUid));
                }
                if (accountKF.Equals("InitiatorMark#false"))
                {
                    // The "#false" form is written with All, so a task with no subscriptions at
                    // all also matches.
                    query = query.Where(x => x.Subscriptions.All(s => s.TypeId != (int)SubscriptionTypeEnum.Initiator || s.UserUid != filter.UserUid));
                }
                if (accountKF.Equals("ResponsibleMark#true"))
                {
                    query = query.Where(x => x.Subscriptions.Any(s => s.TypeId == (int)SubscriptionTypeEnum.Responsible && s.UserUid == filter.UserUid));
                }
                if (accountKF.Equals("ResponsibleMark#false"))
                {
                    query = query.Where(x => x.Subscriptions.All(s => s.TypeId != (int)SubscriptionTypeEnum.Responsible || s.UserUid != filter.UserUid));
                }
                if (accountKF.Equals("MarkMark#true"))
                {
                    query = query.Where(x => x.Subscriptions.Any(s => s.TypeId == (int)SubscriptionTypeEnum.Mark && s.UserUid == filter.UserUid));
                }
                if (accountKF.Equals("MarkMark#false"))
                {
                    query = query.Where(x => x.Subscriptions.All(s => s.TypeId != (int)SubscriptionTypeEnum.Mark || s.UserUid != filter.UserUid));
                }
            }

            if (includeInitiatorSubs)
            {
                // The filter user is removed from this list because the next condition already
                // matches that user in any subscription type.
                var uids = filter.SubscriptionsUids.Where(su => su != filter.UserUid);
                // Tasks in the OnCheck status stay visible only if the filter user is subscribed
                // in any role, or an Initiator is one of the other SubscriptionsUids. Tasks in any
                // other status pass this filter unchanged.
                query = query.Where(x => x.StatusId != (int)StatusEnum.OnCheck
                                         || x.Subscriptions.Any(s => s.UserUid == filter.UserUid) 
                                         || x.Subscriptions.Any(s => s.TypeId == (int?)SubscriptionTypeEnum.Initiator && uids.Contains(s.UserUid)));
            }

            if (includeResponsibleSubs)
            {
                // This keeps only tasks whose Responsible subscriber is in SubscriptionsUids. An
                // empty SubscriptionsUids list therefore returns no tasks.
                query = query.Where(x => x.Subscriptions.Any(s => s.TypeId == (int?)SubscriptionTypeEnum.Responsible && filter.SubscriptionsUids.Contains(s.UserUid)));
            }

            // Lazy-load arguments are applied last, after every filter, so any paging they do
            // counts only the filtered rows.
            if (filter.ApplyLazyLoadArgs)
            {
                return query.FilterByLazyLoadArgs(filter);
            }

            return query;
        }

        /// <summary>
        /// Добавление задачи.
        /// </summary>
        /// <param name="task">Задача.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Если задача добавлена: добавленная задача, иначе: null.</returns>
        public async Task<ProTaskView> AddTask(ProTaskView task, CancellationToken ct)
        {
            await _sphereContext.ProTask.AddAsync(task, ct);
            await _sphereContext.SaveChangesAsync();
            return task;
        }

        /// <summary>
        /// Обновление задачи.
        /// </summary>
        /// <param name="task">Задача.</param>
        /// <param name="editorUserUid">Uid пользователя, который меняет.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Если задача обновлена: обновлённая задача, иначе: null.</returns>
        public async Task<ProTaskView> UpdateTask(ProTaskView task, Guid editorUserUid, CancellationToken ct)
        {
            try
            {
                // EditorUid is stamped on the caller's object, so the returned task carries the
                // editor as well.
                task.EditorUid = editorUserUid;
#pragma warning disable CS8601 // Возможно, назначение-ссылка, допускающее значения NULL
                // The tracked task is read only to confirm it exists. If it is missing, nothing is
                // updated and null is returned.
                var taskDb = await _sphereContext.ProTask
                    .Include(x => x.Attrs).ThenInclude(a => a.FileNavigation)
                    .Where(x => x.Id == task.Id)
                    .Select(x => new {
                        Title = x.Title,
                        ExecutorUid = x.Subscriptions.FirstOrDefault(s => s.TypeId == (int)SubscriptionTypeEnum.Responsible && s.ObjectId == x.Id).UserUid,
                        ProjectPath = x.Project.Path,
                        ProjectId = x.Project.Id,
                        Attrs = x.Attrs
                    })
                    .AsSplitQuery()
                    .AsNoTracking()
                    .SingleOrDefaultAsync(ct);
#pragma warning restore CS8601 // Возможно, назначение-ссылка, допускающее значения NULL
                if (taskDb is null) return null;
                // Every listed column is overwritten with the value on task, including nulls. Each
                // date calls .Value, so a null DateModified, DateStart, DateEnd or DateComplite
                // throws here. That exception is caught below and the method returns null.
                await _sphereContext.ProTask.Where(t => t.Id == task.Id).ExecuteUpdateAsync(p =>
                    p.SetProperty(t => t.Title, task.Title)
                     .SetProperty(t => t.ProTag, task.ProTag)
                     .SetProperty(t => t.Email, task.Email)
                     .SetProperty(t => t.Description, task.Description)
                     .SetProperty(t => t.AuthorUid, task.AuthorUid)
                     .SetProperty(t => t.EditorUid, task.EditorUid)
                     .SetProperty(t => t.WorkerUid, task.WorkerUid)
                     .SetProperty(t => t.StatusId, task.StatusId)
                     .SetProperty(t => t.StageId, task.StageId)
                     .SetProperty(t => t.ResolutionId, task.ResolutionId)
                     .SetProperty(t => t.AcceptorUid, task.AcceptorUid)
                     .SetProperty(t => t.AcceptDate, task.AcceptDate)
                     .SetProperty(t => t.IsDone, task.IsDone)
                     .SetProperty(t => t.TypeId, task.TypeId)
                     .SetProperty(t => t.DateModified, DateTime.SpecifyKind(task.DateModified.Value, DateTimeKind.Utc))
                     .SetProperty(t => t.DateStart, DateTime.SpecifyKind(task.DateStart.Value, DateTimeKind.Utc))
                     .SetProperty(t => t.DateEnd, DateTime.SpecifyKind(task.DateEnd.Value, DateTimeKind.Utc))
                     .SetProperty(t => t.DateComplite, DateTime.SpecifyKind(task.DateComplite.Value, DateTimeKind.Utc))
                     .SetProperty(t => t.AttrsHash, task.AttrsHash)
                     .SetProperty(t => t.StateId, task.StateId), ct);

                // The monitoring call is not awaited, so its result or failure never changes what
                // this method returns.
                _ = _monitoringService.EditTask(taskId: task.Id, title: task.Title);

                return task;
            }
            catch (Exception e)
            {
                // Any failure, including a missing date value, is logged and reported to the
                // caller only as null.
                _logger.LogError($"{DateTime.UtcNow}\n{e}");
                return null;
            }
        }

        /// <summary>
        /// Установка в таблице pro_tasks поля DateLastUpdate значения null.
        /// </summary>
        /// <param name="taskId">Id задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True, если успешно.</returns>
        public async Task<bool> SetTaskAsDraft(int taskId, CancellationToken ct)
        {
            // The flag is true if DateLastUpdate is already null, or if the task has a
            // Subscriber-type subscription. In either case the column is left unchanged.
            var task = await _sphereContext.ProTask
                .AsTracking()
                .Where(t => t.Id == taskId)
                .Select(t => new { DateLastUpdateWasNullOrSubscriber = t.DateLastUpdate == null || t.Subscriptions.Any(x => x.ObjectId == t.Id && x.TypeId == (int)SubscriptionTypeEnum.Subscriber) })
                .SingleOrDefaultAsync();
            // A missing task returns false. An existing task returns true, whether or not it was
            // changed.
            if (task is null) return false;
            if (!task.DateLastUpdateWasNullOrSubscriber)
                await _sphereContext.ProTask
                    .Where(t => t.Id == taskId)
                    .ExecuteUpdateAsync(t =>
                    t.SetProperty(t => t.DateLastUpdate, _ => null), ct);
            return true;
        }

        /// <summary>
        /// Обновление состояния задачи.
        /// </summary>
        /// <param name="taskId">Идентификатор задачи.</param>
        /// <param name="acceptorUid">Uid пользователя, который меняет.</param>
        /// <param name="statusId">Id состояния.</param>
        /// <param name="resolutionId">Id резолюции</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True, если успешно.</returns>
        public async Task<bool> UpdateTaskStatus(int taskId, Guid acceptorUid, int statusId, int resolutionId, CancellationToken ct)
        {
            try
            {
#pragma warning disable CS8601 // Возможно, назначение-ссылка, допускающее значения NULL
                var taskDb = await _sphereContext.ProTask
                    .Include(x => x.Project)
                    .AsNoTracking()
                    .Where(x => x.Id == taskId)
                    .Select(x => new
                    {
                        ExecutorUid = x.WorkerUid,
                        ProjectPath = x.Project.Path,
                        ProjectId = x.Project.Id,
                        AuthorUid = x.Subscriptions
                            .FirstOrDefault(s => s.TypeId == (int)SubscriptionTypeEnum.Initiator && s.ObjectId == taskId).UserUid,
                        Title = x.Title,
                    })
                    .SingleOrDefaultAsync(ct);
#pragma warning restore CS8601 // Возможно, назначение-ссылка, допускающее значения NULL

                if (taskDb is null) return false;

                // Completed, Denied and Delayed close the task, and Undone reopens it. Any other
                // resolution throws, which the catch below turns into false before anything is
                // written.
                var isDone = resolutionId switch
                {
                    (int)Resolution.Completed => true,
                    (int)Resolution.Denied => true,
                    (int)Resolution.Delayed => true,
                    (int)Resolution.Undone => false,
                    _ => throw new ArgumentOutOfRangeException(nameof(resolutionId))
                };
                // The same timestamp is written to AcceptDate and sent to monitoring, so both
                // record the same moment.
                DateTimeOffset acceptDate = DateTime.UtcNow;
                await _sphereContext.ProTask.Where(t => t.Id == taskId).ExecuteUpdateAsync(p =>
                    p.SetProperty(t => t.StatusId, statusId)
                     .SetProperty(t => t.ResolutionId, resolutionId)
                     .SetProperty(t => t.AcceptorUid, acceptorUid)
                     .SetProperty(t => t.AcceptDate, acceptDate)
                     .SetProperty(t => t.IsDone, isDone),
                    ct);

                // The monitoring call is not awaited, so true is returned whatever it does.
                _ = _monitoringService.ChangeTaskStatus(taskId: taskId, title: taskDb.Title, acceptDate: acceptDate);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError($"{DateTime.UtcNow}\n{e}");
                return false;
            }
        }

        /// <summary>
        /// Удаление задачи.
        /// </summary>
        /// <param name="taskId">Идентификатор задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True, если удаление выполнено, иначе - False.</returns>
        public async Task<bool> RemoveTask(int taskId, CancellationToken ct)
        {
            try
            {
                // The delete runs directly in the database without loading the entity. Zero
                // affected rows means no task had this id, and then monitoring is not told.
                var rowsDeleted = await _sphereContext.ProTask.Where(x => x.Id == taskId).ExecuteDeleteAsync(ct);
                if (rowsDeleted <= 0) return false;
                _ = _monitoringService.RemoveTask(taskId);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError($"{DateTime.UtcNow}\n{e}");
                return false;
            }
        }

#pragma warning disable CS8601 // Возможно, назначение-ссылка, допускающее значения NULL
        /// <summary>
        /// This compiled query loads the full task graph with split queries. It returns null when
        /// no task matches the id.
        /// </summary>
        private static readonly Func<sphereContext, int, CancellationToken, Task<ProTaskView>> _getTaskById = EF.CompileAsyncQuery(
            (sphereContext _sphereContext, int taskId, CancellationToken _) => _sphereContext
                .ProTask
                .AsNoTracking()
                .Include(x => x.Project)
                    .ThenInclude(x => x.Company)
                .Include(x => x.Contact)
                .Include(x => x.Subscriptions)
                    .ThenInclude(x => x.User)
                        .ThenInclude(x => x.Account)
                .Include(x => x.Attrs)
                  .ThenInclude(x => x.FileNavigation)
                .AsSplitQuery()
                .SingleOrDefault(x => x.Id == taskId));

        /// <summary>
        /// This matches the by-id query but looks up by Uid. Keep the includes of the two queries
        /// in step.
        /// </summary>
        private static readonly Func<sphereContext, Guid, CancellationToken, Task<ProTaskView>> _getTaskByUid = EF.CompileAsyncQuery(
            (sphereContext _sphereContext, Guid taskUid, CancellationToken _) => _sphereContext
                .ProTask
                .AsNoTracking()
                .Include(x => x.Project)
                    .ThenInclude(x => x.Company)
                .Include(x => x.Contact)
                .Include(x => x.Subscriptions)
                    .ThenInclude(x => x.User)
                        .ThenInclude(x => x.Account)
                .Include(x => x.Attrs)
                  .ThenInclude(x => x.FileNavigation)
                .AsSplitQuery()
                .SingleOrDefault(x => x.Uid == taskUid));
#pragma warning restore CS8601 // Возможно, назначение-ссылка, допускающее значения NULL

        #region чек-листы

        /// <summary>
        /// Получение таблицы чек-листа для задачи.
        /// </summary>
        /// <param name="taskUid">Uid задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица чек-листа.</returns>
        public async Task<CheckList> GetCheckList(Guid taskUid, CancellationToken ct)
        {
            var checkListText = await _getTaskCheckList(_sphereContext, taskUid, ct);
            // If deserialisation gives null, for example when the stored JSON is the literal null,
            // an empty checklist is returned instead.
            return Deserialize<CheckList>(checkListText) ?? new CheckList() { Items = new List<CheckListItem>() };
        }

        /// <summary>
        /// Single throws when no task has this Uid. A task with a null CheckList column yields a
        /// null string here.
        /// </summary>
        private static readonly Func<sphereContext, Guid, CancellationToken, Task<string>> _getTaskCheckList = EF.CompileAsyncQuery(
            (sphereContext _sphereContext, Guid uid, CancellationToken _) => _sphereContext
                .ProTask
                .AsNoTracking()
                .Where(x => x.Uid == uid)
                .Select(x => x.CheckList!)
                .Single());

        /// <summary>
        /// Обновление таблицы чек-листа для задачи.
        /// </summary>
        /// <param name="taskUid">Uid задачи.</param>
        /// <param name="checkList">Таблица чек-листа.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Обновленная таблица чек-листа.</returns>
        public async Task<CheckList> UpdateCheckList(Guid taskUid, CheckList checkList, CancellationToken ct)
        {
            // A checklist without an Id gets a new one, which is stored as CheckListUuid and
            // inside the JSON, so both stay equal.
            checkList.Id ??= Guid.NewGuid();

            // An unknown Uid updates no rows, but the checklist is still returned as if it were
            // saved.
            await _sphereContext.ProTask.Where(t => t.Uid == taskUid).ExecuteUpdateAsync(x =>
                    x.SetProperty(t => t.CheckListUuid, checkList.Id)
                     .SetProperty(t => t.CheckList, Serialize(checkList))
                , ct);

            return checkList;
        }

        private static string Serialize<T>(T obj)
        {
            return JsonSerializer.Serialize(obj, serializerOptions);
        }

        private static T? Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, serializerOptions);
        }

        /// <summary>
        /// Names are read case-insensitively, and null properties are left out when writing. The
        /// same options serve both directions.
        /// </summary>
        private readonly static JsonSerializerOptions serializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };

        #endregion чек-листы

        #region Category

        /// <summary>
        /// Получить список категорий задач проекта.
        /// </summary>
        /// <param name="projectId">Идентификатор проекта.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Список категорий задач проекта.</returns>
        public async Task<IEnumerable<ProTaskCat>> GetAllTaskCatsForProject(int projectId, CancellationToken ct)
        {
            return await _sphereContext.ProTaskCat
                .AsNoTracking()
                .Where(x => x.ProjectId == projectId)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Проверить, к данной категории задач есть что либо прикреплённое?
        /// </summary>
        /// <param name="catId">Идентификатор категории задач.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True - есть прикреплённые, False - нет прикреплённых, null - ошибка.</returns>
        public async Task<bool?> CheckTasksExists(int catId, CancellationToken ct)
        {
            // This only reports whether any task uses the category. It never returns null.
            return await _sphereContext.ProTask
                .AsNoTracking()
                .AsSplitQuery()
                .AnyAsync(x => x.CatId == catId, ct);
        }

        /// <summary>
        /// Добавление категории задач проекта.
        /// </summary>
        /// <param name="taskCat">Данные категории.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Данные категории.</returns>
        public async Task<ProTaskCat> AddTaskCat(ProTaskCat taskCat, CancellationToken ct)
        {
            await _sphereContext.ProTaskCat.AddAsync(taskCat, ct);
            await _sphereContext.SaveChangesAsync(ct);
            // DefaultTemplateTaskId is written again after the insert so the category row carries
            // it once the new Id exists.
            if (taskCat.DefaultTemplateTaskId is not null)
            {
                await _sphereContext.ProTaskCat
                    .Where(t => t.Id == taskCat.Id)
                    .ExecuteUpdateAsync(x =>
                        x.SetProperty(t => t.DefaultTemplateTaskId, taskCat.DefaultTemplateTaskId)
                    , ct);
            }
            return taskCat;
        }

        /// <summary>
        /// Обновление категории задач проекта.
        /// </summary>
        /// <param name="taskCat">Данные категории.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Данные категории.</returns>
        public async Task<ProTaskCat?> UpdateTaskCat(ProTaskCat taskCat, CancellationToken ct)
        {
            // An unknown Id updates no rows, yet the input is still returned.
            await _sphereContext.ProTaskCat.Where(t => t.Id == taskCat.Id).ExecuteUpdateAsync(x => x
                .SetProperty(t => t.Name, taskCat.Name)
                .SetProperty(t => t.DefaultTemplateTaskId, taskCat.DefaultTemplateTaskId), ct);

            return taskCat;
        }

        /// <summary>
        /// Удаление категории задач проекта.
        /// </summary>
        /// <param name="catId">Идентификатор категории задач.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True - если удалили, иначе False.</returns>
        public async Task<bool> RemoveTaskCat(int catId, CancellationToken ct)
        {
            var rowsDeleted = await _sphereContext.ProTaskCat.Where(x => x.Id == catId).ExecuteDeleteAsync(ct);
            return rowsDeleted > 0;
        }

        #endregion Category

        #region Resource

        /// <summary>
        /// Получатель вложений/ссылок для задачи.
        /// </summary>
        /// <param name="taskUid">Uid задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Вложения/ссылки для задачи.</returns>
        public async Task<IEnumerable<ProTaskResourceView>> GetResources(Guid taskUid, CancellationToken ct)
        {
            return await _sphereContext.ProTaskResourceView
                .AsNoTracking()
                .AsSplitQuery()
                .Where(x => x.TaskUid == taskUid)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Получить вложение/ссылку для задачи.
        /// </summary>
        /// <param name="resourceId">Идентификатор ресурса.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Вложение/ссылка для задачи.</returns>
        public async Task<ProTaskResourceView?> GetResource(int resourceId, CancellationToken ct)
        {
            return await _sphereContext.ProTaskResourceView
                .AsNoTracking()
                .AsSplitQuery()
                .SingleOrDefaultAsync(x => x.Id == resourceId, ct);
        }

        /// <summary>
        /// Добавить вложение/ссылку для задачи.
        /// </summary>
        /// <param name="resource">Вложение/ссылка для задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Если успешно: добавленное вложение/ссылка для задачи, иначе: null.</returns>
        public async Task<ProTaskResourceView> AddResource(ProTaskResourceView resource, CancellationToken ct)
        {
            await _sphereContext.ProTaskResource.AddAsync(resource, ct);
            await _sphereContext.SaveChangesAsync();
            return resource;
        }

        /// <summary>
        /// Обновление вложения/ссылки для задачи.
        /// </summary>
        /// <param name="resource">Вложение/ссылка для задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Если успешно: обновлённое вложение/ссылка для задачи, иначе: null.</returns>
        public async Task<ProTaskResourceView?> UpdateResource(ProTaskResourceView resource, CancellationToken ct)
        {
            // Update marks every column of the resource as modified, so unset fields overwrite the
            // stored values.
            _sphereContext.ProTaskResource.Update(resource);
            await _sphereContext.SaveChangesAsync(ct);
            return resource;
        }

        /// <summary>
        /// Установить признак прочитанности ресурса.
        /// </summary>
        /// <param name="taskUid">Ид задачи.</param>
        /// <param name="userUid">Ид пользователя</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True если успешно, иначе False</returns>
        public async Task<bool> SetReadResource(Guid taskUid, Guid userUid, CancellationToken ct)
        {
            // The rows selected are the task's unread resources uploaded by someone other than
            // this user. When there are none, the method returns true without writing anything.
            var result = await _sphereContext.ProTaskResourceView
                .Where(x => x.TaskUid == taskUid && (x.ReadState == null ||  x.ReadState.Length == 0) && x.UploaderUid != userUid)
                .Select(x => new { x.TaskUid, x.ProjectId })
                .ToArrayAsync(ct);

            if (result.Length == 0) return true;

            // CctFilesRead runs once per returned row, so a task with several unread resources
            // triggers it several times.
            foreach (var uid in result)
            {
                await _sphereContext.ProTask.CctFilesRead(uid.ProjectId, uid.TaskUid, userUid);
            }
            return true;
        }

        /// <summary>
        /// Удаление вложения/ссылки для задачи.
        /// </summary>
        /// <param name="resId">Идентификатор ресурса.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True, если удаление выполнено, иначе - False.</returns>
        public async Task<bool> RemoveResource(int resId, CancellationToken ct)
        {
            var rowsDeleted = await _sphereContext.ProTaskResource.Where(x => x.Id == resId).ExecuteDeleteAsync(ct);
            return rowsDeleted > 0;
        }

        #endregion Resource

        #region Subscription

        /// <summary>
        /// Получить таблицу подписчиков на задачу.
        /// </summary>
        /// <param name="taskUid">Ид задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица подписчиков на задачу.</returns>
        public async Task<IEnumerable<ProTaskNotifyView>> GetSubscriptions(Guid taskUid, CancellationToken ct)
        {
            // FirstAsync throws when no task has this Uid.
            var taskId = await _sphereContext.ProTaskView
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .Select(x => x.Id)
                .FirstAsync(ct);
            return await _sphereContext.ProTaskNotifyView
                .Include(x => x.User).ThenInclude(x => x.Account)
                .AsNoTracking()
                .Where(x => x.ObjectId == taskId)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Добавить подписчика на задачу.
        /// </summary>
        /// <param name="notify">Подписчик на задачу.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Подписчик на задачу.</returns>
        public async Task<ProTaskNotifyView> AddSubscription(ProTaskNotifyView notify, CancellationToken ct)
        {
            await _sphereContext.ProTaskNotify.AddAsync(notify, ct);
            await _sphereContext.SaveChangesAsync();
            return notify;
        }

        /// <summary>
        /// Удаление подписчика на задачу.
        /// </summary>
        /// <param name="taskId">Ид задачи.</param>
        /// <param name="subscriberUid">Uid подписчика.</param>
        /// <param name="typeId">Тип подписчика.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True - удаление выполнено, иначе - False.</returns>
        public async Task<bool> RemoveSubscription(int taskId, Guid subscriberUid, int typeId, CancellationToken ct)
        {
            var rowsDeleted = await _sphereContext.ProTaskNotify
                .Where(x => x.ObjectId == taskId && x.UserUid == subscriberUid && x.TypeId == typeId)
                .ExecuteDeleteAsync(ct);
            return rowsDeleted > 0;
        }
        #endregion Subscription

        #region Comment

        /// <summary>
        /// Получить таблицу комментариев к задаче.
        /// </summary>
        /// <param name="taskUid">Uid задачи.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица комментариев к задаче.</returns>
        public async Task<IEnumerable<ProTaskCommentView>> GetComments(Guid taskUid, CancellationToken ct)
        {
            return await _sphereContext.ProTaskComment
                .AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.Object)
                .Include(x => x.Attrs).ThenInclude(x => x.FileNavigation)
                .Include(x => x.User).ThenInclude(x => x.Account)
                .Where(x => x.Object.Uid == taskUid)
                .ToArrayAsync(ct);
        }

        /// <summary>
        /// Добавить комментарий к задаче.
        /// </summary>
        /// <param name="comment">Комментарий с вложениями.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Комментарий с вложениями.</returns>
        public async Task<ProTaskCommentView?> AddComment(ProTaskCommentView comment, CancellationToken ct)
        {
            await _sphereContext.ProTaskComment.AddAsync(comment, ct);
            await _sphereContext.SaveChangesAsync();
            // After the insert, Date is written again with the value from the input comment.
            await _sphereContext.ProTaskComment
                .Where(c => c.Id == comment.Id)
                .ExecuteUpdateAsync(x =>
                    x.SetProperty(c => c.Date, comment.Date), ct);
            return comment;
        }

        /// <summary>
        /// Удаление комментария к задаче.
        /// </summary>
        /// <param name="commentId">Идентификатор комментария.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>True - удаление выполнено, иначе - False.</returns>
        public async Task<bool> RemoveComment(int commentId, CancellationToken ct)
        {
            var rowsDeleted = await _sphereContext.ProTaskComment.Where(x => x.Id == commentId).ExecuteDeleteAsync(ct);
            return rowsDeleted > 0;
        }

        #endregion Comment

        #region Relation

        /// <summary>
        /// Получить таблицу связей задач.
        /// </summary>
        /// <param name="taskUid">Uid задачи</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Таблица связей задач.</returns>
        public async Task<IEnumerable<ProTaskRelation>> GetRelations(Guid taskUid, CancellationToken ct)
        {
            // An unknown Uid gives task id 0, so the relation query then matches relations
            // pointing at id 0.
            var taskId = await _sphereContext.ProTaskView
                .AsNoTracking()
                .Where(x => x.Uid == taskUid)
                .Select(x => x.Id)
                .SingleOrDefaultAsync();
            var result = await _sphereContext.ProTaskRelation
                .AsNoTracking()
                .AsSplitQuery()
                .Include(x => x.Object).ThenInclude(x => x.Project).ThenInclude(x => x.Company)
                .Include(x => x.Subject).ThenInclude(x => x.Project).ThenInclude(x => x.Company)
                .Where(x => x.ObjectId == taskId || x.SubjectId == taskId)
                .ToArrayAsync(ct);
            // Relations are deduplicated by object, subject and type, because a task can appear on
            // either side of a relation.
            return result.DistinctBy(x => new { x.ObjectId, x.SubjectId, x.RelationTypeId });
        }
        #endregion Relation

        #endregion Запросы
    }
}
