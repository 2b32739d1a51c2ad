using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Projects.Repository;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Projects
{
    /// <summary>
    /// Сервис проектов
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class ProjectsService
    {
        /// <summary>
        /// Unlike PmProjectService, this service rejects null and Guid.Empty inputs itself before
        /// calling the repository.
        /// </summary>
        private readonly ProjectsRepository _repository;

        /// <summary>
        /// .ctor
        /// </summary>
        /// <param name="repository">Репозиторий</param>
        public ProjectsService(ProjectsRepository repository)
        {
            _repository = repository;
        }

        /// <summary>
        /// Получить все проекты
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты</returns>
        public async Task<IEnumerable<ProProject>?> GetAllProjects(CancellationToken ct = default)
        {
            var result = await _repository.GetAllProjects(ct);
            return result;
        }

        /// <summary>
        /// Получить проекты пользователя
        /// </summary>
        /// <param name="userUid">UID пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты пользователя</returns>
        public async Task<IEnumerable<ProProject>?> GetProjectsForUser(Guid? userUid, CancellationToken ct = default)
        {
            // Both null and Guid.Empty mean "no user". The repository is not queried and the
            // caller gets null, not an empty list.
            if (userUid == null || userUid == Guid.Empty) return null;
            var result = await _repository.GetProjectsForUser(userUid.Value, ct);
            return result;
        }

        /// <summary>
        /// Получить проект по UID
        /// </summary>
        /// <param name="projUid">UID проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проект</returns>
        public async Task<ProProject?> GetProject(Guid? projUid, CancellationToken ct = default)
        {
            // A missing or empty UID returns null without a query, so the caller sees the same
            // result as for a project that was not found.
            if (projUid == null || projUid == Guid.Empty) return null;
            var result = await _repository.GetProject(projUid.Value, ct);
            return result;
        }

        /// <summary>
        /// Получить проекты (технологии/категории) по ИД категории
        /// </summary>
        /// <param name="catId">ИД категории</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Проекты (технологии/категории)</returns>
        public async Task<IEnumerable<ProProject>?> GetProjectsForCat(int? catId, CancellationToken ct = default)
        {
            // Only null is rejected. Zero and negative category ids still reach the repository.
            if (catId == null) return null;
            var result = await _repository.GetProjectsForCat(catId.Value, ct);
            return result;
        }

        /// <summary>
        /// Добавить проект
        /// </summary>
        /// <param name="project">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<ProProject?> AddProject(ProProject project, CancellationToken ct = default)
        {
            // A null project short-circuits to null, the same result the caller may get when the
            // repository fails to add it.
            if (project == null) return null;
            var result = await _repository.AddProject(project, ct);
            return result;
        }

        /// <summary>
        /// Обновить проект
        /// </summary>
        /// <param name="project">Проект</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<ProProject?> UpdateProject(ProProject project, CancellationToken ct = default)
        {
            // The same null guard as AddProject applies. Whether the project exists is checked
            // only by the repository.
            if (project == null) return null;
            var result = await _repository.UpdateProject(project, ct);
            return result;
        }

        /// <summary>
        /// Удалить проект
        /// </summary>
        /// <param name="projUid">UID проекта для удаления</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> RemoveProject(Guid? projUid, CancellationToken ct = default)
        {
            // This returns false rather than null for a missing UID, matching the bool result of
            // the repository call.
            if (projUid == null || projUid == Guid.Empty) return false;
            var result = await _repository.RemoveProject(projUid.Value, ct);
            return result;
        }

        /// <summary>
        /// Получить категорию проектов
        /// </summary>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Категории проектов</returns>
        public async Task<IEnumerable<ProProjectCat>?> GetProjectsCats(CancellationToken ct = default)
        {
            // Categories take no filter, so all categories the repository returns are passed
            // through.
            var result = await _repository.GetProjectsCats(ct);
            return result;
        }

        /// <summary>
        /// Получить права на проект отдельными пользователями
        /// </summary>
        /// <param name="projUid">UID проекта</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Права на проект</returns>
        public async Task<IEnumerable<ProProjectRight>?> GetProjectRights(Guid? projUid, CancellationToken ct = default)
        {
            // This returns only the rights granted to individual users for this project. An empty
            // or null UID gives null without a query.
            if (projUid == null || projUid == Guid.Empty) return null;
            var result = await _repository.GetProjectRights(projUid.Value, ct);
            return result;
        }

        /// <summary>
        /// Добавить права пользователю на проект
        /// </summary>
        /// <param name="right">Права пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<ProProjectRight?> AddProjectRight(ProProjectRight right, CancellationToken ct = default)
        {
            // A null right returns null. The project and user ids inside it are not checked here.
            if (right == null) return null;
            var result = await _repository.AddProjectRight(right, ct);
            return result;
        }

        /// <summary>
        /// Удалить права пользователя в проекте
        /// </summary>
        /// <param name="projUid">ID проекта</param>
        /// <param name="userUid">ID пользователя</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Результат выполнения</returns>
        public async Task<bool> ProjectRightDel(Guid? projUid, Guid? userUid, CancellationToken ct = default)
        {
            // Both the project and the user must be non-null and non-empty. If either is missing,
            // nothing is deleted and false is returned.
            if (projUid == null || projUid == Guid.Empty || userUid == null || userUid == Guid.Empty) return false;
            var result = await _repository.ProjectRightDel(projUid.Value, userUid.Value, ct);
            return result;
        }
    }
}
