/*
 * Reads and writes task-manager projects, their tasks, task dependencies, read marks, comments,
 * activity history and file approval state through one EF Core context. The list methods only
 * choose filter expressions and hand them to three private query builders: Projects, Tasks and
 * TaskViews. Writes either run set-based ExecuteUpdate/ExecuteDelete statements directly in the
 * database, or add or update an entity, save it and then detach it. Every database query runs
 * inside Run, which logs any exception and returns default (null or false), so a failure looks the
 * same to callers as a missing row. The context is shared by all calls in one scope, which is why
 * saved caller entities are detached or the tracker is cleared.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Projects.Repository
{
    /// <summary>
    /// Репозиторий проектов менеджера задач (PmProject, PmTask и их комментарии, история, зависимости).
    /// UID проекта и задачи - их FileRefUid. Задача выполнена, когда её CompleteMark равен 100.
    /// Ошибки пишутся в лог, результат тогда null (или false).
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class PmProjectRepository
    {
        /// <summary>
        /// The scoped context is shared by every method of this instance. Entities that stay
        /// tracked here would clash with a later Add or Update of another instance with the same
        /// key.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ILogger<PmProjectRepository> _logger;

        /// <summary>
        /// Both dependencies come from DI; the class has no other state.
        /// </summary>
        public PmProjectRepository(sphereContext sphereContext, ILogger<PmProjectRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        /// <summary>Проекты (кроме удаленных, архивных и шаблонов), строка на каждую задачу</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetAll(CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0 && (p.Archive ?? 0) == 0 && (p.Template ?? 0) == 0, null, null, ct);

        /// <summary>Удаленные проекты</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetDeleted(CancellationToken ct) =>
            Projects(p => p.Deleted == 1, null, null, ct);

        /// <summary>Проекты в архиве</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetArchive(CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0 && p.Archive == 1, null, null, ct);

        /// <summary>Проекты без задач</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetEmpty(CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0 && !_sphereContext.PmTask.Any(t => t.ProjectId == p.Id), null, null, ct);

        /// <summary>Проекты-шаблоны</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetTemplates(CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0 && p.Template == 1, null, null, ct);

        /// <summary>Проекты с невыполненными задачами пользователя</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetByUserNotDone(Guid uid, CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0, t => t.ResponsibleUid == uid && (t.CompleteMark ?? 0) < 100, uid, ct);

        /// <summary>Проекты с задачами пользователя</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetByUser(Guid uid, CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0, t => t.ResponsibleUid == uid, uid, ct);

        /// <summary>Проекты с выполненными задачами пользователя</summary>
        public Task<IEnumerable<PmProjectTaskResponsibleView>> ProjectsGetByUserDone(Guid uid, CancellationToken ct) =>
            Projects(p => (p.Deleted ?? 0) == 0, t => t.ResponsibleUid == uid && t.CompleteMark == 100, uid, ct);

        /// <summary>Мягкое удаление проекта</summary>
        public Task<bool> ProjectDelete(int id, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmProject.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.Deleted, 1), ct) > 0, $"Ошибка удаления проекта {id}");

        /// <summary>Восстановление удаленного проекта</summary>
        public Task<bool> ProjectRestore(int id, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmProject.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.Deleted, 0), ct) > 0, $"Ошибка восстановления проекта {id}");

        /// <summary>Создание проекта; проект без UID получает новый</summary>
        public Task<bool> ProjectCreate(PmProject proj, CancellationToken ct) =>
            Run(async () =>
            {
                proj.Id = 0;
                proj.FileRefUid ??= Guid.NewGuid();
                _sphereContext.PmProject.Add(proj);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(proj).State = EntityState.Detached;
                return true;
            }, "Ошибка создания проекта");

        /// <summary>Обновление проекта (всех его полей)</summary>
        public Task<bool> ProjectUpdate(PmProject proj, CancellationToken ct) =>
            Run(async () =>
            {
                if (proj.Id <= 0) return false;
                _sphereContext.PmProject.Update(proj);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(proj).State = EntityState.Detached;
                return true;
            }, $"Ошибка обновления проекта {proj.Id}");

        /// <summary>Архивация проекта</summary>
        public Task<bool> ProjectArchive(int id, int archiveState, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmProject.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.Archive, archiveState), ct) > 0, $"Ошибка архивации проекта {id}");

        /// <summary>Проект по ИД</summary>
        public Task<PmProject> ProjectGetById(int id, CancellationToken ct) =>
            Run(() => _sphereContext.PmProject.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct), $"Ошибка получения проекта {id}");

        /// <summary>Проект по UID</summary>
        public Task<PmProject> ProjectGetByUID(Guid uid, CancellationToken ct) =>
            Run(() => _sphereContext.PmProject.AsNoTracking().FirstOrDefaultAsync(x => x.FileRefUid == uid, ct), $"Ошибка получения проекта {uid}");

        /// <summary>Статус проекта</summary>
        public Task<bool> ProjectSetState(int id, int stateId, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmProject.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(p => p.StateId, stateId), ct) > 0, $"Ошибка установки статуса проекта {id}");

        /// <summary>
        /// Метка "прочитано": пользователь CheckedUserUid просмотрел проект FileRefUid сейчас
        /// </summary>
        public Task<bool> ProjectSetReadMark(PmProjectTaskResponsibleView proj, CancellationToken ct) =>
            Run(async () =>
            {
                // The pattern match both null-checks and unwraps the two Guids. A view with either
                // value missing returns false without touching the database.
                if (proj.FileRefUid is not { } projUid || proj.CheckedUserUid is not { } userUid) return false;
                // The query is tracked, without AsNoTracking, so changing an existing mark below
                // is enough for SaveChangesAsync to write it.
                var mark = await _sphereContext.PmProjectReadMark
                    .FirstOrDefaultAsync(x => x.ProjUid == projUid && x.CheckedUserUid == userUid, ct);
                // Only the first visit creates a mark row; later visits overwrite the date and the
                // Checkedout value on the same row.
                if (mark == null)
                    _sphereContext.PmProjectReadMark.Add(mark = new PmProjectReadMark { ProjUid = projUid, CheckedUserUid = userUid });
                // DateTime.Now stores server-local time, not UTC.
                mark.DateChecked = DateTime.Now;
                mark.Checkedout = proj.Checkedout;
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }, "Ошибка установки метки прочтения проекта");

        /// <summary>
        /// По всем задачам проекта завершенной задачи, и готовым, и текущим: отметка выполнения
        /// проекта - средняя по задачам, дата окончания - самая поздняя из их дат
        /// </summary>
        public Task<bool> ProjectUpdateCompleteMark(int id, CancellationToken ct) =>
            Run(async () =>
            {
                // The id is a task id. The cast to int? makes a missing task give null instead of
                // 0, so an unknown id returns false.
                var projectId = await _sphereContext.PmTask.Where(x => x.Id == id).Select(x => (int?)x.ProjectId).FirstOrDefaultAsync(ct);
                if (projectId == null) return false;
                // This list always contains at least the task found above, so the Average and Max
                // below never run on an empty sequence.
                var tasks = await _sphereContext.PmTask.Where(x => x.ProjectId == projectId)
                    .Select(x => new { x.CompleteMark, x.DateEnd }).ToArrayAsync(ct);
                // A null mark counts as 0 and the result is truncated. For marks 100, 0 and 0 the
                // average is 33.33, which is stored as 33.
                var completeMark = (int)tasks.Average(x => x.CompleteMark ?? 0);
                // Max over nullable dates ignores nulls. If every task has a null DateEnd the
                // result is null, and the update below keeps the project's current DateEnd.
                var dateEnd = tasks.Max(x => x.DateEnd);
                await _sphereContext.PmProject.Where(x => x.Id == projectId).ExecuteUpdateAsync(x => x
                    .SetProperty(p => p.CompleteMark, completeMark)
                    .SetProperty(p => p.DateEnd, p => dateEnd ?? p.DateEnd), ct);
                return true;
            }, $"Ошибка обновления отметки выполнения проекта задачи {id}");

        /// <summary>Просроченные невыполненные задачи</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetExpired(CancellationToken ct) =>
            Tasks(t => t.DateEnd < DateTime.Now && (t.CompleteMark ?? 0) < 100, ct);

        /// <summary>Задачи без ответственного</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetRespNotSpecified(CancellationToken ct) =>
            Tasks(t => t.ResponsibleUid == null, ct);

        /// <summary>Задачи без сроков</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetDateNotSpecified(CancellationToken ct) =>
            Tasks(t => t.DateStart == null || t.DateEnd == null, ct);

        /// <summary>Все задачи ответственного</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetAllForMe(Guid uid, CancellationToken ct) =>
            Tasks(t => t.ResponsibleUid == uid, ct);

        /// <summary>Выполненные задачи ответственного</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetDoneForMe(Guid uid, CancellationToken ct) =>
            Tasks(t => t.ResponsibleUid == uid && t.CompleteMark == 100, ct);

        /// <summary>Все задачи автора</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetAllFromMe(Guid uid, CancellationToken ct) =>
            Tasks(t => t.InitiatorUid == uid, ct);

        /// <summary>Выполненные задачи автора</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetDoneFromMe(Guid uid, CancellationToken ct) =>
            Tasks(t => t.InitiatorUid == uid && t.CompleteMark == 100, ct);

        /// <summary>Задачи проекта</summary>
        public Task<IEnumerable<PmTaskPlusProjectNameView>> TasksGetForProject(int id, CancellationToken ct) =>
            Tasks(t => t.ProjectId == id, ct);

        /// <summary>Максимальный ИД задачи (null, если задач нет)</summary>
        public Task<long?> TaskGetMaxId(CancellationToken ct) =>
            Run(() => _sphereContext.PmTask.MaxAsync(x => (long?)x.Id, ct), "Ошибка получения максимального ИД задачи");

        /// <summary>Удаление задач с их зависимостями</summary>
        public Task<bool> TasksRemove(IEnumerable<int> ids, CancellationToken ct) =>
            Run(async () =>
            {
                var taskIds = ids.ToArray();
                // This stays an unexecuted query, so it is sent as a subquery inside the delete
                // below rather than loaded into memory.
                var uids = _sphereContext.PmTask.Where(x => taskIds.Contains(x.Id)).Select(x => x.FileRefUid);
                // Dependencies must go first: the uids subquery reads PmTask when this statement
                // runs. If the tasks were deleted first it would match nothing, and rows pointing
                // at the removed tasks would remain.
                await _sphereContext.PmDateByTask.Where(x => uids.Contains(x.LeadTaskUid) || uids.Contains(x.FollowTaskUid)).ExecuteDeleteAsync(ct);
                // Returns true even when none of the ids existed, because the deleted row counts
                // are not checked.
                await _sphereContext.PmTask.Where(x => taskIds.Contains(x.Id)).ExecuteDeleteAsync(ct);
                return true;
            }, "Ошибка удаления задач");

        /// <summary>Количество задач по проектам: ИД проекта - количество</summary>
        public Task<IEnumerable<KeyValuePair<int, int>>> ProjectTaskCount(CancellationToken ct) =>
            Run(async () => (await _sphereContext.PmTask.GroupBy(x => x.ProjectId)
                    .Select(x => new { x.Key, Count = x.Count() }).ToArrayAsync(ct))
                .Select(x => new KeyValuePair<int, int>(x.Key, x.Count)), "Ошибка подсчета задач проектов");

        /// <summary>Зависимости задач проекта, с полями зависимой (следующей) задачи</summary>
        public Task<IEnumerable<PmDateByTaskView>> TaskGetDepends(int project_id, CancellationToken ct) =>
            Run(async () => (IEnumerable<PmDateByTaskView>)await (
                from d in _sphereContext.PmDateByTask.AsNoTracking()
                join t in _sphereContext.PmTask on d.FollowTaskUid equals t.FileRefUid
                where t.ProjectId == project_id
                select new PmDateByTaskView
                {
                    // The inner join on FollowTaskUid drops dependencies whose follow task is
                    // missing or lies in another project. The lead task may belong to any project.
                    Id = d.Id, LeadTaskUid = d.LeadTaskUid, FollowTaskUid = d.FollowTaskUid, DependentValue = d.DependentValue,
                    ProjectId = t.ProjectId, ParentId = t.ParentId, Name = t.Name, Description = t.Description,
                    ResponsibleUid = t.ResponsibleUid, DateEnd = t.DateEnd, CompleteMark = t.CompleteMark,
                    ActiveMark = t.ActiveMark, Importance = t.Importance, FileRefUid = t.FileRefUid,
                    InitiatorUid = t.InitiatorUid, DateStart = t.DateStart, TaskStateResource = t.TaskStateResource
                }).ToArrayAsync(ct), $"Ошибка получения зависимостей задач проекта {project_id}");

        /// <summary>Сохранение зависимостей задач: новые (без ИД) добавляются, прочие обновляются</summary>
        public Task<bool> UpsertDateTime(IEnumerable<PmDateByTask> outCol, CancellationToken ct) =>
            Run(async () =>
            {
                // The input is materialized once, so a lazy sequence is not enumerated twice by
                // the two filters.
                var rows = outCol.ToArray();
                // Id at or below zero means a new row whose key the database generates. A row with
                // a positive Id that no longer exists makes SaveChangesAsync throw, which ends as
                // a logged false.
                _sphereContext.PmDateByTask.AddRange(rows.Where(x => x.Id <= 0));
                _sphereContext.PmDateByTask.UpdateRange(rows.Where(x => x.Id > 0));
                await _sphereContext.SaveChangesAsync(ct);
                // Clears every tracked entity in the context, not only these rows, so a later call
                // in the same scope can attach the same keys again.
                _sphereContext.ChangeTracker.Clear();
                return true;
            }, "Ошибка сохранения зависимостей задач");

        /// <summary>Добавление задачи; задача без UID получает новый</summary>
        public Task<PmTaskView> TaskCreate(PmTaskView task, CancellationToken ct) =>
            Run(async () =>
            {
                // The view is converted to the entity. Id 0 lets the database assign the key, and
                // a caller-supplied FileRefUid is kept.
                var dbTask = (PmTask)task;
                dbTask.Id = 0;
                dbTask.FileRefUid ??= Guid.NewGuid();
                _sphereContext.PmTask.Add(dbTask);
                await _sphereContext.SaveChangesAsync(ct);
                // SaveChangesAsync has already written the generated key into dbTask.Id, which is
                // used after detaching.
                _sphereContext.Entry(dbTask).State = EntityState.Detached;
                // Reads the task back through TaskViews to add the responsible and initiator
                // names. That inner Run swallows its own errors, so a failed read returns null
                // even though the insert succeeded.
                return await TaskGetById(dbTask.Id, ct);
            }, "Ошибка добавления задачи");

        /// <summary>Обновление задачи (всех её полей)</summary>
        public Task<PmTaskPlusProjectNameView> TaskUpdate(PmTask task, CancellationToken ct) =>
            Run(async () =>
            {
                // A task without a positive Id is rejected before any database call.
                if (task.Id <= 0) return null;
                // Update marks every property as modified, so null or stale fields in the passed
                // object overwrite the stored values.
                _sphereContext.PmTask.Update(task);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(task).State = EntityState.Detached;
                // Tasks can return more than one row per task when the responsible has several
                // PmCpeList entries, so only the first row is returned.
                return (await Tasks(t => t.Id == task.Id, ct))?.FirstOrDefault();
            }, $"Ошибка обновления задачи {task.Id}");

        /// <summary>Задача по ИД</summary>
        public Task<PmTaskView> TaskGetById(int id, CancellationToken ct) =>
            Run(() => TaskViews(t => t.Id == id).FirstOrDefaultAsync(ct), $"Ошибка получения задачи {id}");

        /// <summary>Задача по UID</summary>
        public Task<PmTaskView> TaskGetByUID(Guid uid, CancellationToken ct) =>
            Run(() => TaskViews(t => t.FileRefUid == uid).FirstOrDefaultAsync(ct), $"Ошибка получения задачи {uid}");

        /// <summary>Сдвиг даты окончания задачи</summary>
        public Task<bool> TaskMoveDateEnd(int id, DateTime dateEnd, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmTask.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(t => t.DateEnd, dateEnd), ct) > 0, $"Ошибка сдвига даты задачи {id}");

        /// <summary>Добавление задачи по шаблону: новая задача с полями шаблона и своим UID</summary>
        public Task<bool> TaskAddTemplate(PmTask task, CancellationToken ct) =>
            Run(async () =>
            {
                // Unlike TaskCreate, a new UID is always generated, so a copy of a template never
                // shares the template's FileRefUid.
                task.Id = 0;
                task.FileRefUid = Guid.NewGuid();
                _sphereContext.PmTask.Add(task);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(task).State = EntityState.Detached;
                return true;
            }, "Ошибка добавления задачи по шаблону");

        /// <summary>Смена родителя задачи (0 - без родителя)</summary>
        public Task<bool> TaskUpdateParent(int id, int parent_id, CancellationToken ct) =>
            Run(async () => await _sphereContext.PmTask.Where(x => x.Id == id)
                .ExecuteUpdateAsync(x => x.SetProperty(t => t.ParentId, parent_id == 0 ? null : parent_id), ct) > 0,
                $"Ошибка смены родителя задачи {id}");

        /// <summary>Состояние файла (ознакомлен, одобрен...) и кто его поставил</summary>
        public Task<bool> FileApproveUpdate(DocFile data, CancellationToken ct) =>
            Run(async () => await _sphereContext.DocFile.Where(x => x.Uid == data.Uid).ExecuteUpdateAsync(x => x
                .SetProperty(f => f.Approval, data.Approval)
                .SetProperty(f => f.Approver, data.Approver), ct) > 0, $"Ошибка обновления состояния файла {data.Uid}");

        /// <summary>
        /// Текущие (невыполненные) задачи тех, у кого пользователь назначен соисполнителем (PmCpeList),
        /// переходят к нему
        /// </summary>
        public Task<bool> TaskUpdateFollowers(Guid uid, CancellationToken ct) =>
            Run(async () =>
            {
                // Selects every user who has the given user as their support. The cast to Guid?
                // matches the nullable ResponsibleUid for Contains, and the subquery runs in the
                // database inside the update.
                var mains = _sphereContext.PmCpeList.Where(x => x.CpeSupportUid == uid).Select(x => (Guid?)x.SecUserUid);
                // A null CompleteMark counts as 0, so tasks without a mark move too. The result is
                // true even when no task matched.
                await _sphereContext.PmTask.Where(x => mains.Contains(x.ResponsibleUid) && (x.CompleteMark ?? 0) < 100)
                    .ExecuteUpdateAsync(x => x.SetProperty(t => t.ResponsibleUid, uid), ct);
                return true;
            }, $"Ошибка передачи задач соисполнителю {uid}");

        /// <summary>
        /// Задача (по UID) переходит к соисполнителю её ответственного, если он назначен
        /// </summary>
        public Task<PmTaskPlusProjectNameView> TaskUpdateFollower(Guid uid, CancellationToken ct) =>
            Run(async () =>
            {
                // The join keeps only entries with a support user. With several matching PmCpeList
                // rows and no ordering, which support is taken is not fixed.
                var support = await (from t in _sphereContext.PmTask
                                     join c in _sphereContext.PmCpeList on t.ResponsibleUid equals c.SecUserUid
                                     where t.FileRefUid == uid && c.CpeSupportUid != null
                                     select c.CpeSupportUid).FirstOrDefaultAsync(ct);
                // With no support found the task is left unchanged, but its current view is still
                // returned.
                if (support != null)
                    await _sphereContext.PmTask.Where(x => x.FileRefUid == uid)
                        .ExecuteUpdateAsync(x => x.SetProperty(t => t.ResponsibleUid, support), ct);
                // Like TaskUpdate, this returns only the first of the possibly repeated rows for
                // the task.
                return (await Tasks(t => t.FileRefUid == uid, ct))?.FirstOrDefault();
            }, $"Ошибка передачи задачи {uid} соисполнителю");

        /// <summary>Добавление комментария</summary>
        public Task<bool> ProjectCommentAdd(PmComment comment, CancellationToken ct) =>
            Run(async () =>
            {
                // Zeroing Id makes the database assign the key even if the caller sent one. The
                // same applies to the activity insert below.
                comment.Id = 0;
                _sphereContext.PmComment.Add(comment);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(comment).State = EntityState.Detached;
                return true;
            }, "Ошибка добавления комментария проекта");

        /// <summary>Комментарии проекта (по UID)</summary>
        public Task<IEnumerable<PmComment>> ProjectCommentsGet(Guid uid, CancellationToken ct) =>
            Run(async () => (IEnumerable<PmComment>)await _sphereContext.PmComment.AsNoTracking()
                .Where(x => x.ParentUid == uid).OrderBy(x => x.DateSaved).ToArrayAsync(ct), $"Ошибка получения комментариев проекта {uid}");

        /// <summary>История проекта</summary>
        public Task<IEnumerable<PmActivity>> ProjectActivityGet(int id, CancellationToken ct) =>
            Run(async () => (IEnumerable<PmActivity>)await _sphereContext.PmActivity.AsNoTracking()
                .Where(x => x.ProjectId == id).OrderBy(x => x.Id).ToArrayAsync(ct), $"Ошибка получения истории проекта {id}");

        /// <summary>История задачи</summary>
        public Task<IEnumerable<PmActivity>> TaskActivityGet(int id, CancellationToken ct) =>
            Run(async () => (IEnumerable<PmActivity>)await _sphereContext.PmActivity.AsNoTracking()
                .Where(x => x.TaskId == id).OrderBy(x => x.Id).ToArrayAsync(ct), $"Ошибка получения истории задачи {id}");

        /// <summary>Запись в историю проекта</summary>
        public Task<bool> ProjectActivityAdd(PmActivity act, CancellationToken ct) =>
            Run(async () =>
            {
                act.Id = 0;
                _sphereContext.PmActivity.Add(act);
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.Entry(act).State = EntityState.Detached;
                return true;
            }, "Ошибка добавления записи в историю проекта");

        /// <summary>
        /// Строки проектов: проект, каждая его задача (подходящая под taskFilter; без фильтра - и проект
        /// без задач), связанный проект ProProject и метка прочтения пользователя userUid
        /// </summary>
        private Task<IEnumerable<PmProjectTaskResponsibleView>> Projects(Expression<Func<PmProject, bool>> projectFilter,
            Expression<Func<PmTask, bool>> taskFilter, Guid? userUid, CancellationToken ct)
        {
            // Both sources are untracked because the results are only projected into views.
            var tasks = _sphereContext.PmTask.AsNoTracking();
            var projects = _sphereContext.PmProject.AsNoTracking().Where(projectFilter);
            // When a task filter is given, projects are narrowed to those with at least one
            // matching task. Every row then carries a task, and projects with no matching task are
            // left out.
            if (taskFilter != null)
            {
                tasks = tasks.Where(taskFilter);
                projects = projects.Where(p => tasks.Any(t => t.ProjectId == p.Id));
            }

            // The three DefaultIfEmpty sources are left joins. A project with no tasks in the
            // unfiltered lists yields one row with null task fields. Several matching ProProject
            // or read-mark rows repeat the project's rows.
            var query = from p in projects
                        from t in tasks.Where(t => t.ProjectId == p.Id).DefaultIfEmpty()
                        from pro in _sphereContext.ProProject.Where(x => x.Uid == p.ProUid).DefaultIfEmpty()
                        from m in _sphereContext.PmProjectReadMark.Where(x => x.ProjUid == p.FileRefUid && x.CheckedUserUid == userUid).DefaultIfEmpty()
                        select new PmProjectTaskResponsibleView
                        {
                            // The casts to nullable types are needed because left-joined columns
                            // come back NULL when no row matched, and non-nullable members could
                            // not take that value.
                            Id = p.Id, Name = p.Name, Description = p.Description, InitiatorUid = p.InitiatorUid,
                            ChiefUid = p.ChiefUid, ResponsibleUid = p.ResponsibleUid, DateStart = p.DateStart,
                            DateEnd = p.DateEnd, CompleteMark = p.CompleteMark, FileRefUid = p.FileRefUid,
                            Customer = p.Customer, FullName = p.FullName, Number = p.Number,
                            ResponsibleSupportUid = p.ResponsibleSupportUid, Worth = p.Worth, Rationale = p.Rationale,
                            Archive = p.Archive, ProUid = p.ProUid, TaskResp = t.ResponsibleUid, ProId = (int?)pro.Id,
                            ProTaskId = pro.TaskId, CatId = (int?)pro.CatId, Refprojectuid = p.Refprojectuid, Num = (int?)pro.Num,
                            Code = pro.Code, Refprojectname = p.Refprojectname, StateId = (int?)pro.StateId,
                            CheckedUserUid = (Guid?)m.CheckedUserUid, DateChecked = (DateTime?)m.DateChecked, Checkedout = p.Checkedout,
                            Deleted = p.Deleted, Importance = p.Importance, OrgUid = p.OrgUid, Template = p.Template,
                            IsDone = p.IsDone, TaskStateResource = t.TaskStateResource, TaskInit = t.InitiatorUid,
                            ProjectStateId = p.StateId
                        };
            // The query only runs here, inside Run, so any database error becomes a logged null.
            return Run(async () => (IEnumerable<PmProjectTaskResponsibleView>)await query.ToArrayAsync(ct), "Ошибка получения проектов");
        }

        /// <summary>Задачи с названием и состояниями их проекта и соисполнителем ответственного</summary>
        private Task<IEnumerable<PmTaskPlusProjectNameView>> Tasks(Expression<Func<PmTask, bool>> filter, CancellationToken ct)
        {
            // The inner join with PmProject drops tasks whose project row is missing. The left
            // join with PmCpeList can yield several rows per task.
            var query = from t in _sphereContext.PmTask.AsNoTracking().Where(filter)
                        join p in _sphereContext.PmProject on t.ProjectId equals p.Id
                        from c in _sphereContext.PmCpeList.Where(x => x.SecUserUid == t.ResponsibleUid).DefaultIfEmpty()
                        select new PmTaskPlusProjectNameView
                        {
                            Id = t.Id, ProjectId = t.ProjectId, ParentId = t.ParentId, Name = t.Name,
                            Description = t.Description, ResponsibleUid = t.ResponsibleUid, DateEnd = t.DateEnd,
                            CompleteMark = t.CompleteMark, ActiveMark = t.ActiveMark, Importance = t.Importance,
                            FileRefUid = t.FileRefUid, InitiatorUid = t.InitiatorUid, DateStart = t.DateStart,
                            TaskStateResource = t.TaskStateResource, CpeUid = (Guid?)c.SecUserUid, CpeSupUid = c.CpeSupportUid,
                            ProjectName = p.Name, ProjectArchiveStatus = p.Archive, ProjectDeletedStatus = p.Deleted,
                            ProjectTemplateStatus = p.Template
                        };
            return Run(async () => (IEnumerable<PmTaskPlusProjectNameView>)await query.ToArrayAsync(ct), "Ошибка получения задач");
        }

        /// <summary>Задачи с именами ответственного и автора</summary>
        private IQueryable<PmTaskView> TaskViews(Expression<Func<PmTask, bool>> filter) =>
            from t in _sphereContext.PmTask.AsNoTracking().Where(filter)
            from r in _sphereContext.SecUser.Where(x => x.Uid == t.ResponsibleUid).DefaultIfEmpty()
            from i in _sphereContext.SecUser.Where(x => x.Uid == t.InitiatorUid).DefaultIfEmpty()
            select new PmTaskView
            {
                // The left joins leave ResponsibleName or InitiatorName null when the user uid is
                // null or has no SecUser row.
                Id = t.Id, ProjectId = t.ProjectId, ParentId = t.ParentId, Name = t.Name, Description = t.Description,
                ResponsibleUid = t.ResponsibleUid, ResponsibleName = r.Displaytxt, DateEnd = t.DateEnd,
                CompleteMark = t.CompleteMark, ActiveMark = t.ActiveMark, Importance = t.Importance,
                FileRefUid = t.FileRefUid, InitiatorUid = t.InitiatorUid, InitiatorName = i.Displaytxt,
                DateStart = t.DateStart, TaskStateResource = t.TaskStateResource
            };

        /// <summary>Выполнить обращение к БД; ошибка пишется в лог, результат тогда по умолчанию (null, false)</summary>
        private async Task<T> Run<T>(Func<Task<T>> call, string error)
        {
            // Every exception is caught, including cancellation through ct, so a cancelled call is
            // logged and returns default instead of throwing.
            try
            {
                return await call();
            }
            catch (Exception ex)
            {
                // The message is built by the caller before the call runs, so any ids in it are
                // the values passed in at that moment.
                _logger.LogError(ex, error);
                // default is null for reference results and false for bool, which callers cannot
                // tell apart from "not found" or "no row changed".
                return default;
            }
        }
    }
}
