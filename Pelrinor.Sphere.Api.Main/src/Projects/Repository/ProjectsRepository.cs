/*
 * Reads and writes projects, project categories and per-user project rights through an Entity
 * Framework Core context, with one query or save per call. Reads use AsNoTracking, so returned
 * entities are not tracked by the context and are only saved when passed back through the update
 * or add methods. Each write calls SaveChangesAsync at once, so every add, update or delete is
 * committed on its own. Every method catches any exception, logs it and returns null or false, so
 * callers must treat those values as failure.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Projects.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class ProjectsRepository
    {
        /// <summary>
        /// Shared by all methods; adds and removes are staged on it and committed by the
        /// SaveChangesAsync call in the same method.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly SubstitutionsService _substitutionsService;
        private readonly ILogger<ProjectsRepository> _logger;

        public ProjectsRepository(sphereContext sphereContext, SubstitutionsService substitutionsService, ILogger<ProjectsRepository> logger)
        {
            _sphereContext = sphereContext;
            _substitutionsService = substitutionsService;
            _logger = logger;
        }

        /// <summary>Все проекты</summary>
        public async Task<IEnumerable<ProProject>> GetAllProjects(CancellationToken ct)
        {
            try
            {
                return await _sphereContext.ProProject.AsNoTracking().ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                // The message is empty, and any exception, including cancellation through ct, is
                // swallowed here; null is the only failure signal the caller gets.
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Проекты для сотрудника с учетом подмен</summary>
        public async Task<IEnumerable<ProProject>> GetProjectsForUser(Guid userUid, CancellationToken ct)
        {
            try
            {
                // Resolves the set of user ids whose rights count for userUid under substitutions
                // of type Projects; the query below matches rights held by any of them.
                var subs = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.Projects, ct);
                // Inner join of projects to their rights, kept where the right's user is in subs
                // and AccessMode is above 1. There is no Distinct, so a project with qualifying
                // rights for two of those users comes back twice.
                return await _sphereContext.ProProject.AsNoTracking()
                    .Join(_sphereContext.ProProjectRight.AsNoTracking(), projects => projects.Uid, rights => rights.ProjectUid,
                        (projects, rights) => new {projects, rights})
                    .Where(o => subs.Contains(o.rights.UserUid) && o.rights.AccessMode > 1)
                    .Select(o => o.projects).ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Получить проект</summary>
        public async Task<ProProject> GetProject(Guid projUid, CancellationToken ct)
        {
            try
            {
                // Returns null when no project has this Uid, which is the same value returned on
                // error.
                return await _sphereContext.ProProject.AsNoTracking()
                    .Where(x => x.Uid == projUid).FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Проекты для категории</summary>
        public async Task<IEnumerable<ProProject>> GetProjectsForCat(int catId, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.ProProject.AsNoTracking()
                    .Where(x => x.CatId == catId).ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }
        
        /// <summary>Добавить проект</summary>
        public async Task<ProProject> AddProject(ProProject project, CancellationToken ct)
        {
            // Zeroing the key leaves it for the store to assign on insert. This runs outside the
            // try, so a null project throws instead of returning null.
            project.Id = 0;
            try
            {
                _sphereContext.ProProject.Add(project);
                await _sphereContext.SaveChangesAsync(ct);
                // The same instance is returned, with any store-generated key filled in by the
                // save.
                return project;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Обновить проект</summary>
        public async Task<ProProject> UpdateProject(ProProject project, CancellationToken ct)
        {
            // A project without a positive Id gets null before any database work, because Update
            // needs an existing key.
            if (project.Id <= 0) return null;
            try
            {
                // Update attaches the entity as modified, so every column is written from this
                // instance, not only the changed ones.
                _sphereContext.ProProject.Update(project);
                await _sphereContext.SaveChangesAsync(ct);
                return project;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Удалить проект</summary>
        public async Task<bool> RemoveProject(Guid projUid, CancellationToken ct)
        {
            try
            {
                // RemoveRange enumerates the filter query, which loads the matching rows into the
                // context; the save then deletes them. When nothing matches, the method still
                // returns true.
                _sphereContext.ProProject.RemoveRange(_sphereContext.ProProject.Where(x => x.Uid == projUid));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return false;
            }
        }

        /// <summary>Категории проектов</summary>
        public async Task<IEnumerable<ProProjectCat>> GetProjectsCats(CancellationToken ct)
        {
            try
            {
                return await _sphereContext.ProProjectCat.AsNoTracking().ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Права доступа к проекту</summary>
        public async Task<IEnumerable<ProProjectRight>> GetProjectRights(Guid projUid, CancellationToken ct)
        {
            try
            {
                // An empty array means the project has no rights; null means the query failed.
                return await _sphereContext.ProProjectRight.AsNoTracking()
                    .Where(x => x.ProjectUid == projUid).ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Добавить право</summary>
        public async Task<ProProjectRight> AddProjectRight(ProProjectRight right, CancellationToken ct)
        {
            // As in AddProject, the key is reset outside the try so that the store assigns it.
            right.Id = 0;
            try
            {
                _sphereContext.ProProjectRight.Add(right);
                await _sphereContext.SaveChangesAsync(ct);
                return right;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return null;
            }
        }

        /// <summary>Отменить доступ сотрудника</summary>
        public async Task<bool> ProjectRightDel(Guid projUid, Guid userUid, CancellationToken ct)
        {
            try
            {
                // Deletes every right row this user holds on the project, however many match, and
                // returns true when there are none.
                _sphereContext.ProProjectRight.RemoveRange(_sphereContext.ProProjectRight.Where(x =>
                    x.ProjectUid == projUid && x.UserUid == userUid));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "");
                return false;
            }
        }
    }
}
