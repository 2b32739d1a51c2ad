/*
 * Reads and changes departments and the links between departments and users through one database
 * context. Each public method wraps its query or save in a try block that logs the exception.
 * Failures, including cancellation through the token, come back as null for reads and additions or
 * as false for the bool methods. For reads, an empty array means success with no rows. Changes are
 * written by SaveChangesAsync on that shared context within each call.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Departments.Repository;

/// <summary>Репозиторий канцелярий</summary>
[SphereService(ServiceLifetime.Scoped)]
public class DepartmentsRepository
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<DepartmentsRepository> _logger;

    public DepartmentsRepository(
        sphereContext sphereContext,
        ILogger<DepartmentsRepository> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>Получение списка подразделов</summary>
    public async Task<IEnumerable<DocDepartment>?> GetDepartments(
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            // An inner join on the link table returns only departments that have a link row for
            // userUid. A department linked to the same user by two rows would appear twice.
            var result =
                await
                    (from dep in _sphereContext.DocDepartment.AsNoTracking()
                    join depUser in _sphereContext.DocDepartmentUser.AsNoTracking() on dep.Uid equals depUser.DocDeptUid
                        where depUser.UserUid == userUid
                        select dep)
                    .ToArrayAsync(ct);
            return result;
        }
        catch (Exception exception)
        {
            // Callers tell a failure from an empty result by this null, since a successful read
            // with no rows returns an empty array.
            _logger.LogError(exception, $"Ошибка получения списка канцелярий для пользователя {userUid}");
            return null;
        }
    }

    /// <summary>Получение списка канцелярий для пользователя, включая домены</summary>
    public async Task<IEnumerable<DocDepartment>?> GetDepartmentsWithDomains(
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            // This runs the same join and filter as GetDepartments, and the result holds only
            // DocDepartment rows.
            var result =
                await
                    (from dep in _sphereContext.DocDepartment.AsNoTracking()
                        join depUser in _sphereContext.DocDepartmentUser.AsNoTracking() on dep.Uid equals depUser
                            .DocDeptUid
                        where depUser.UserUid == userUid
                        select dep)
                    .ToArrayAsync(ct);
            return result;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка получения списка канцелярий для пользователя {userUid}");
            return null;
        }
    }

    /// <summary>Получение списка всех канцелярий в базе</summary>
    public async Task<IEnumerable<DocDepartment>?> GetAllDepartments(
        CancellationToken ct)
    {
        try
        {
            // Reads the whole table with no filter or paging.
            var result =
                await _sphereContext.DocDepartment.AsNoTracking().ToArrayAsync(ct);
            return result;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка получения списка канцелярий");
            return null;
        }
    }

    /// <summary>Создание канцелярии</summary>
    public async Task<DocDepartment?> AddDepartment(
        DocDepartment department,
        CancellationToken ct)
    {
        // Zeroing Id lets the database assign the key on insert, so any Id the caller passed is
        // ignored. The assignment sits outside the try, so the caller's object is changed even if
        // the save fails.
        department.Id = 0;
        try
        {
            _sphereContext.DocDepartment.Add(department);
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(department).State = EntityState.Unchanged;
            // Returns the same instance the caller passed, now holding the key that
            // SaveChangesAsync filled in.
            return department;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка добавления канцелярии {department.Name}");
            return null;
        }
    }

    /// <summary>Удаление канцелярии</summary>
    public async Task<bool> RemoveDepartment(int depId, CancellationToken ct)
    {
        try
        {
            // Matching rows are loaded, marked deleted, and removed by the save. If no row has
            // depId, nothing is deleted and the method still returns true.
            _sphereContext.DocDepartment.RemoveRange(_sphereContext.DocDepartment.Where(x => x.Id == depId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка удаления канцелярии {depId}");
            return false;
        }
    }

    /// <summary>Привязка пользователя к канцелярии</summary>
    public async Task<bool> AddUserToDepartment(Guid depUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // This check makes the call idempotent: adding a pair that is already linked returns
            // true without inserting a second row.
            var row =
                await _sphereContext.DocDepartmentUser.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.DocDeptUid == depUid && x.UserUid == userUid, ct);
            if (row != null)
                return true;

            var newrow =
                new DocDepartmentUser() { DocDeptUid = depUid, UserUid = userUid, };

            _sphereContext.DocDepartmentUser.Add(newrow);
            await _sphereContext.SaveChangesAsync(ct);
            _sphereContext.Entry(newrow).State = EntityState.Unchanged;
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка добавления пользователя {userUid} в канцелярию {depUid}");
            return false;
        }
    }

    /// <summary>Удаление пользователя из канцелярии</summary>
    public async Task<bool> RemoveUserFromDepartment(Guid depUid, Guid userUid, CancellationToken ct)
    {
        try
        {
            // Deletes every link row for the pair. If none exists, the call still returns true.
            _sphereContext.DocDepartmentUser.RemoveRange(
                _sphereContext.DocDepartmentUser.Where(x => x.DocDeptUid == depUid && x.UserUid == userUid));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, $"Ошибка удаления пользователя {userUid} из канцелярии {depUid}");
            return false;
        }
    }
}
