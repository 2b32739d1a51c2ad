#pragma warning disable IDE0052 // Remove unread private members

using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Monitoring;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.ProTasks.Repository
{
#pragma warning disable IDE1006
    /// <summary>
    /// This repository is scoped, so it shares the request's DbContext.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class ProTasksRepository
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
                .HandleLazyArgs(args)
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
                .HandleLazyArgs(args)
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
            var query = await GetTasksForFilter(filter, includeInitiatorSubs: false);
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
            // Expiry is checked in memory after loading. PlanDateEnd is treated as UTC, and only
            // tasks that are not done and have a PlanDateEnd before now are kept. A null one never
            // counts as expired.
            return data.Where(d => d.PlanDateEnd is not null && DateTime.SpecifyKind((DateTime)d.PlanDateEnd, DateTimeKind.Utc) < dateTimeNow && d.IsDone == false);
        }

        /// <summary>
        /// Просроченные задачи проекта. Где пользователь является инициатором.
        /// </summary>
        /// <param name="filter">Фильтры, указываются в объекте TaskFilter.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Просроченные задачи проекта. Где пользователь является инициатором.</returns>
        public async Task<IEnumerable<ProTaskView>> GetExpiredTasksFromUser(ProTaskFilter filter, CancellationToken ct)
        {
            var query = await GetTasksForFilter(filter, includeInitiatorSubs: false);
            var data = await query.ToArrayAsync(ct);
            var dateTimeNow = DateTime.UtcNow;
            // The same expiry rule applies here, but without the initiator or responsible
            // subscription filters.
            return data.Where(d => d.PlanDateEnd is not null && DateTime.SpecifyKind((DateTime)d.PlanDateEnd, DateTimeKind.Utc) < dateTimeNow && d.IsDone == false);
        }

        /// <summary>
        /// Добавление задачи.
        /// </summary>
        /// <param name="task">Задача.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Если задача добавлена: добавленная задача, иначе: null.</returns>
        public async Task<ProTaskView> AddTask(ProTaskView task, CancellationToken ct)
        {
            return await Add(task, ct);
        }

        #region чек-листы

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
        /// Обновление категории задач проекта.
        /// </summary>
        /// <param name="taskCat">Данные категории.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Данные категории.</returns>
        public async Task<ProTaskCat?> UpdateTaskCat(ProTaskCat taskCat, CancellationToken ct)
        {
            // An unknown Id updates no rows, yet the input is still returned.
            await _sphereContext.ProTaskCat.Where(t => t.Id == taskCat.Id).ExecuteUpdateAsync(x => x
                .SetProperty(t => t.Name, taskCat.Name), ct);

            return taskCat;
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
            var dbResource = (ProTaskResource)resource;
            await _sphereContext.ProTaskResource.AddAsync(dbResource, ct);
            await _sphereContext.SaveChangesAsync();
            resource.Id = dbResource.Id;
            return resource;
        }

        #endregion Resource

        #region Subscription

        /// <summary>
        /// Добавить подписчика на задачу.
        /// </summary>
        /// <param name="notify">Подписчик на задачу.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Подписчик на задачу.</returns>
        public async Task<ProTaskNotifyView> AddSubscription(ProTaskNotifyView notify, CancellationToken ct)
        {
            var dbNotify = (ProTaskNotify)notify;
            await _sphereContext.ProTaskNotify.AddAsync(dbNotify, ct);
            await _sphereContext.SaveChangesAsync();
            notify.Id = dbNotify.Id;
            return notify;
        }

        #endregion Subscription

        #region Comment

        /// <summary>
        /// Добавить комментарий к задаче.
        /// </summary>
        /// <param name="comment">Комментарий с вложениями.</param>
        /// <param name="ct">Токен отмены задачи.</param>
        /// <returns>Комментарий с вложениями.</returns>
        public async Task<ProTaskCommentView?> AddComment(ProTaskCommentView comment, CancellationToken ct)
        {
            var dbComment = (ProTaskComment)comment;
            await _sphereContext.ProTaskComment.AddAsync(dbComment, ct);
            await _sphereContext.SaveChangesAsync();
            comment.Id = dbComment.Id;
            // After the insert, DateSaved is written again with the value from the input comment.
            await _sphereContext.ProTaskComment
                .Where(c => c.Id == comment.Id)
                .ExecuteUpdateAsync(x =>
                    x.SetProperty(c => c.DateSaved, comment.DateSaved), ct);
            return comment;
        }

        #endregion Comment

        #region Relation

        #endregion Relation

        #endregion Запросы
    }
}
