using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Projects.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Projects
{
    /// <summary>
    /// Сервис проектов менеджера задач
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class PmProjectService
    {
        /// <summary>
        /// Every method in this service awaits the matching repository call and returns its result
        /// unchanged. Validation, null versus empty results and failure handling all come from the
        /// repository, not from here.
        /// </summary>
        private readonly PmProjectRepository _repository;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="repository">Репозиторий</param>
        public PmProjectService(PmProjectRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Получить проекты с подсчетом задач
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetAllAsync(CancellationToken ct = default)
        {
            // Nothing is checked or filtered here. Whether a null or an empty sequence means "no
            // projects" depends on the repository.
            var result = await _repository.ProjectsGetAll(ct);
            return result;
        }

        /// <summary>
        /// Получить удаленные проекты с подсчетом задач
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetDeletedAsync(CancellationToken ct = default)
        {
            // Deleted projects are a separate call from ProjectsGetAll. Whether that call leaves
            // them out is decided by the repository, not here.
            var result = await _repository.ProjectsGetDeleted(ct);
            return result;
        }

        /// <summary>
        /// Получить проекты из архива
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetArchiveAsync(CancellationToken ct = default)
        {
            var result = await _repository.ProjectsGetArchive(ct);
            return result;
        }

        /// <summary>
        /// Получить пустые проекты
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetEmptyAsync(CancellationToken ct = default)
        {
            var result = await _repository.ProjectsGetEmpty(ct);
            return result;
        }

        /// <summary>
        /// Получить проекты шаблоны
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetTemplatesAsync(CancellationToken ct = default)
        {
            var result = await _repository.ProjectsGetTemplates(ct);
            return result;
        }

        /// <summary>
        /// Получить проекты с неразрешенными задачами
        /// </summary>
        /// <param name="uid">Пользователь</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetByUserNotDoneAsync(Guid uid, CancellationToken ct = default)
        {
            // The uid is passed on as is. Guid.Empty is not rejected here, unlike in
            // ProjectsService.
            var result = await _repository.ProjectsGetByUserNotDone(uid, ct);
            return result;
        }

        /// <summary>
        /// Получить проекты задачами
        /// </summary>
        /// <param name="uid">Пользователь</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetByUserAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.ProjectsGetByUser(uid, ct);
            return result;
        }

        /// <summary>
        /// Получить проекты с разрешенными задачами
        /// </summary>
        /// <param name="uid">Пользователь</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<PmProjectTaskResponsibleView>?> ProjectsGetByUserDoneAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.ProjectsGetByUserDone(uid, ct);
            return result;
        }

        /// <summary>
        /// Мягкое удаление проекта
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectDeleteAsync(int id, CancellationToken ct = default)
        {
            // The boolean comes straight from the repository. This service adds no existence check
            // before deleting, so a missing id gives whatever the repository returns.
            var result = await _repository.ProjectDelete(id, ct);
            return result;
        }

        /// <summary>
        /// Восстановление проекта
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectRestoreAsync(int id, CancellationToken ct = default)
        {
            // This reverses ProjectDeleteAsync by the same int id. The id is not validated here.
            var result = await _repository.ProjectRestore(id, ct);
            return result;
        }

        /// <summary>
        /// Создание проекта.
        /// </summary>
        /// <param name="proj">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectCreateAsync(PmProject proj, CancellationToken ct = default)
        {
            // The proj instance goes to the repository as given. A null project is not guarded
            // against at this level.
            var result = await _repository.ProjectCreate(proj, ct);
            return result;
        }

        /// <summary>
        /// Обновление проекта.
        /// </summary>
        /// <param name="proj">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectUpdateAsync(PmProject proj, CancellationToken ct = default)
        {
            var result = await _repository.ProjectUpdate(proj, ct);
            return result;
        }

        /// <summary>
        /// Архивация проекта
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="archiveState">Статус архивации</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectArchiveAsync(int id, int archiveState, CancellationToken ct = default)
        {
            // archiveState is a raw int. Its allowed values and range are not checked here, so any
            // number reaches the repository.
            var result = await _repository.ProjectArchive(id, archiveState, ct);
            return result;
        }

        /// <summary>
        /// Получить проект по ИД
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проект</returns>
        public async Task<PmProject?> ProjectGetByIdAsync(int id, CancellationToken ct = default)
        {
            // Lookup is by the int id. ProjectGetByUIDAsync is the equivalent lookup by Guid. A
            // null result is passed through to the caller.
            var result = await _repository.ProjectGetById(id, ct);
            return result;
        }

        /// <summary>
        /// Получить проект по UID
        /// </summary>
        /// <param name="uid">UID проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проект</returns>
        public async Task<PmProject?> ProjectGetByUIDAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.ProjectGetByUID(uid, ct);
            return result;
        }

        /// <summary>
        /// Установить статус проекта
        /// </summary>
        /// <param name="id">ид проекта</param>
        /// <param name="stateId">статус</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Рузельтат выполнения</returns>
        public async Task<bool> ProjectSetStatAsync(int id, int stateId, CancellationToken ct = default)
        {
            // stateId is a raw int and is not validated here. The repository decides what values
            // are accepted.
            var result = await _repository.ProjectSetState(id, stateId, ct);
            return result;
        }

        /// <summary>
        /// Установить метку "прочитанно" в проекте
        /// </summary>
        /// <param name="proj">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectSetReadMarkAsync(PmProjectTaskResponsibleView proj, CancellationToken ct = default)
        {
            // This takes the whole view object rather than an id. Which of its fields identify the
            // project and the reader is decided by the repository.
            var result = await _repository.ProjectSetReadMark(proj, ct);
            return result;
        }

        /// <summary>
        /// Обновляет даты окончания выполнения по всем предыдущим задачам: и готовым, и текущим
        /// </summary>
        /// <param name="id">Идентификатор завершенной задачи</param>
        /// <param name="ct">Токен отмены, если задача вдруг перестала быть актуальной</param>
        /// <returns>Был ли успешно обновлен список</returns>
        public async Task<bool> ProjectUpdateCompleteMarkAsync(int id, CancellationToken ct = default)
        {
            // Per the documentation, id is the completed task, not the project. The end dates of
            // all preceding tasks are updated from it.
            var result = await _repository.ProjectUpdateCompleteMark(id, ct);
            return result;
        }
        /// <summary>
        /// Получить просроченные задачи проекта
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Просроченные задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetExpiredAsync(CancellationToken ct = default)
        {
            // Returns views that carry the project name with each task. Which tasks count as
            // expired is decided by the repository.
            var result = await _repository.TasksGetExpired(ct);
            return result;
        }

        /// <summary>
        /// Получить список задач без указания ответственного
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetRespNotSpecifiedAsync(CancellationToken ct = default)
        {
            var result = await _repository.TasksGetRespNotSpecified(ct);
            return result;
        }

        /// <summary>
        /// Получить список задач без указания сроков
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetDateNotSpecifiedAsync(CancellationToken ct = default)
        {
            var result = await _repository.TasksGetDateNotSpecified(ct);
            return result;
        }

        /// <summary>
        /// Все задачи для меня
        /// </summary>
        /// <param name="uid">id ответственного</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetAllForMeAsync(Guid uid, CancellationToken ct = default)
        {
            // uid identifies the responsible user. The "from me" methods below pass the author
            // instead.
            var result = await _repository.TasksGetAllForMe(uid, ct);
            return result;
        }

        /// <summary>
        /// Все завершенные задачи для меня
        /// </summary>
        /// <param name="uid">id ответственного</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetDoneForMeAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.TasksGetDoneForMe(uid, ct);
            return result;
        }

        /// <summary>
        /// Все задачи от меня
        /// </summary>
        /// <param name="uid">id автора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetAllFromMeAsync(Guid uid, CancellationToken ct = default)
        {
            // uid identifies the author, not the responsible user as in TasksGetAllForMeAsync.
            var result = await _repository.TasksGetAllFromMe(uid, ct);
            return result;
        }

        /// <summary>
        /// Все завершенные задачи от меня
        /// </summary>
        /// <param name="uid">id автора</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetDoneFromMeAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.TasksGetDoneFromMe(uid, ct);
            return result;
        }

        /// <summary>
        /// Получить задачи в проекте
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задачи</returns>
        public async Task<IEnumerable<PmTaskPlusProjectNameView>?> TasksGetForProjectAsync(int id, CancellationToken ct = default)
        {
            var result = await _repository.TasksGetForProject(id, ct);
            return result;
        }

        /// <summary>
        /// Получить максимальный ИД задачи
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Максимальный ИД задачи</returns>
        public async Task<long?> TaskGetMaxIdAsync(CancellationToken ct = default)
        {
            // The result is a nullable long, even though task ids elsewhere in this service are
            // int. What null means comes from the repository.
            var result = await _repository.TaskGetMaxId(ct);
            return result;
        }

        /// <summary>
        /// Удалить задачи
        /// </summary>
        /// <param name="ids">ИДы задач</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> TasksRemoveAsync(IEnumerable<int> ids, CancellationToken ct = default)
        {
            // The ids are forwarded without de-duplication or an emptiness check. How an empty or
            // repeated set behaves is up to the repository.
            var result = await _repository.TasksRemove(ids, ct);
            return result;
        }

        /// <summary>
        /// Получить количество задач в проектах
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Количество задач по проектам</returns>
        public async Task<IEnumerable<KeyValuePair<int, int>>?> ProjectTaskCountAsync(CancellationToken ct = default)
        {
            // The integer key and value of each pair are produced by the repository. This service
            // does not name them or reorder them.
            var result = await _repository.ProjectTaskCount(ct);
            return result;
        }

        /// <summary>
        /// Получить зависимости задач
        /// </summary>
        /// <param name="project_id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Зависимости задач</returns>
        public async Task<IEnumerable<PmDateByTaskView>?> TaskGetDependsAsync(int project_id, CancellationToken ct = default)
        {
            // The argument is a project id. The result is per-task date views for that project,
            // used together with UpsertDateTimeAsync.
            var result = await _repository.TaskGetDepends(project_id, ct);
            return result;
        }

        /// <summary>
        /// Сохранить/обновить даты выполнения задач
        /// </summary>
        /// <param name="outCol">Даты выполнения задач</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> UpsertDateTimeAsync(IEnumerable<PmDateByTask> outCol, CancellationToken ct = default)
        {
            // outCol is passed on whole. Whether rows are inserted or updated, and whether it runs
            // in one transaction, is decided by the repository.
            var result = await _repository.UpsertDateTime(outCol, ct);
            return result;
        }

        /// <summary>
        /// Добавить Задачу
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<PmTaskView?> TaskCreateAsync(PmTaskView task, CancellationToken ct = default)
        {
            // Returns a view, not a bool. A null result is what the repository returns from
            // TaskCreate.
            var result = await _repository.TaskCreate(task, ct);
            return result;
        }

        /// <summary>
        /// Обновить задачу 
        /// </summary>
        /// <param name="task">Задача</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<PmTaskPlusProjectNameView?> TaskUpdateAsync(PmTask task, CancellationToken ct = default)
        {
            // Takes the entity and returns the refreshed view with the project name, or null as
            // the repository returns it.
            var result = await _repository.TaskUpdate(task, ct);
            return result;
        }

        /// <summary>
        /// Получить задачу по ИД
        /// </summary>
        /// <param name="id">ИД задачи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задача</returns>
        public async Task<PmTaskView?> TaskGetByIdAsync(int id, CancellationToken ct = default)
        {
            var result = await _repository.TaskGetById(id, ct);
            return result;
        }

        /// <summary>
        /// Получить задачу по UID
        /// </summary>
        /// <param name="uid">UID задачи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Задача</returns>
        public async Task<PmTaskView?> TaskGetByUIDAsync(Guid uid, CancellationToken ct = default)
        {
            var result = await _repository.TaskGetByUID(uid, ct);
            return result;
        }

        /// <summary>
        /// Сдвинуть дату выполнения
        /// </summary>
        /// <param name="id">ИД задачи</param>
        /// <param name="dateEnd">Дата завершения</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> TaskMoveDateEndAsync(int id, DateTime dateEnd, CancellationToken ct = default)
        {
            // dateEnd is passed without a time-zone or range check.
            var result = await _repository.TaskMoveDateEnd(id, dateEnd, ct);
            return result;
        }

        /// <summary>
        /// Добавить задачу из шаблона
        /// </summary>
        /// <param name="task">Задача (шаблон)</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> TaskAddTemplateAsync(PmTask task, CancellationToken ct = default)
        {
            // The task is treated as a template. The repository builds the new task from it.
            var result = await _repository.TaskAddTemplate(task, ct);
            return result;
        }

        /// <summary>
        /// Обновить родителя
        /// </summary>
        /// <param name="id">ИД задачи для изменения</param>
        /// <param name="parent_id">ИД нового родителя (или 0)</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> TaskUpdateParentAsync(int id, int parent_id, CancellationToken ct = default)
        {
            // Per the documentation, parent_id 0 detaches the task from its parent rather than
            // pointing it at a real task.
            var result = await _repository.TaskUpdateParent(id, parent_id, ct);
            return result;
        }

        /// <summary>
        /// Обновить сотояние файла (ознакомлен, одобрен...)
        /// </summary>
        /// <param name="data">Файл</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> FileApproveUpdateAsync(DocFile data, CancellationToken ct = default)
        {
            // The whole DocFile is sent. The approval state (read, approved...) is taken from it
            // by the repository.
            var result = await _repository.FileApproveUpdate(data, ct);
            return result;
        }

        /// <summary>
        /// Обновить текущие задачи пользователем, если он назначен соисполнителем
        /// </summary>
        /// <param name="uid">Пользователь</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> TaskUpdateFollowersAsync(Guid uid, CancellationToken ct = default)
        {
            // This form returns only a bool. TaskUpdateFollowerAsync below returns the updated
            // view instead.
            var result = await _repository.TaskUpdateFollowers(uid, ct);
            return result;
        }

        /// <summary>
        /// Обновить текущую задачу пользователем, если он назначен соисполнителем
        /// </summary>
        /// <param name="uid">Задача</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<PmTaskPlusProjectNameView?> TaskUpdateFollowerAsync(Guid uid, CancellationToken ct = default)
        {
            // Per its doc, uid here is a task, not a user, despite the same parameter name as in
            // TaskUpdateFollowersAsync.
            var result = await _repository.TaskUpdateFollower(uid, ct);
            return result;
        }

        /// <summary>
        /// Добавить комментарий
        /// </summary>
        /// <param name="comment">комментарий</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectCommentAddAsync(PmComment comment, CancellationToken ct = default)
        {
            // The comment is forwarded as given. No author or date is filled in at this level.
            var result = await _repository.ProjectCommentAdd(comment, ct);
            return result;
        }

        /// <summary>
        /// Получить комментарии проекта
        /// </summary>
        /// <param name="uid">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>комментарии</returns>
        public async Task<IEnumerable<PmComment>?> ProjectCommentsGetAsync(Guid uid, CancellationToken ct = default)
        {
            // Comments are looked up by the project Guid, while activity history below uses the
            // int id.
            var result = await _repository.ProjectCommentsGet(uid, ct);
            return result;
        }

        /// <summary>
        /// Получить историю по проекту
        /// </summary>
        /// <param name="id">ИД проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>История</returns>
        public async Task<IEnumerable<PmActivity>?> ProjectActivityGetAsync(int id, CancellationToken ct = default)
        {
            // History is looked up by the int project id. TaskActivityGetAsync uses a task id with
            // the same result type.
            var result = await _repository.ProjectActivityGet(id, ct);
            return result;
        }

        /// <summary>
        /// Получить историю по задаче
        /// </summary>
        /// <param name="id">ИД задачи</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>История</returns>
        public async Task<IEnumerable<PmActivity>?> TaskActivityGetAsync(int id, CancellationToken ct = default)
        {
            var result = await _repository.TaskActivityGet(id, ct);
            return result;
        }

        /// <summary>
        /// Добавить запись по проекту в историю
        /// </summary>
        /// <param name="act">Запись</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectActivityAddAsync(PmActivity act, CancellationToken ct = default)
        {
            // The activity record is stored as given. No timestamp or author is set here.
            var result = await _repository.ProjectActivityAdd(act, ct);
            return result;
        }
    }
}
