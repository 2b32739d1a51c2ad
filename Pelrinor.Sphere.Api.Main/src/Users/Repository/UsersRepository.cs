using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Users;
using Pelrinor.Sphere.Api.Main.Services.Users.Repository.Cache;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

/// <summary>
/// Репозиторий пользователей
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class UsersRepository
{
    /// <summary>
    /// Контекст БД
    /// </summary>
    private readonly sphereContext _sphereContext;

    /// <summary>
    /// Кэш
    /// </summary>
    private readonly UsersCache _cache;
    
    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<UsersRepository> _logger;

    /// <summary>
    /// Запрос пользователя по UID
    /// </summary>
    private static readonly Func<sphereContext, Guid, CancellationToken, Task<SecUser?>> _getUserByUid =
        EF.CompileAsyncQuery((sphereContext context, Guid userUid, CancellationToken ct) =>
            context.SecUser.AsNoTracking().FirstOrDefault(x => x.Uid == userUid));

    /// <summary>
    /// Запрос пользователя по логину
    /// </summary>
    private static readonly Func<sphereContext, string, CancellationToken, Task<SecUser?>> _getUserByLogin =
        EF.CompileAsyncQuery((sphereContext context, string userLogin, CancellationToken ct) =>
            context.SecUser.AsNoTracking().FirstOrDefault(x => x.Login == userLogin));

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="sphereContext">Контекст БД</param>
    /// <param name="cache">Кэш</param>
    /// <param name="logger">Логгер</param>
    public UsersRepository(sphereContext sphereContext, UsersCache cache, ILogger<UsersRepository> logger)
    {
        _sphereContext = sphereContext;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Получить пользователя по UID
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Данных пользователя или null</returns>
    public async Task<SecUser?> GetUser(Guid userUid, CancellationToken ct)
        => await _getUserByUid(_sphereContext, userUid, ct);

    /// <summary>
    /// Получить пользователей по списку UID
    /// </summary>
    /// <param name="userUids">UID пользователей</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>> GetUsers(IEnumerable<Guid> userUids, CancellationToken ct)
    {
        var result = _sphereContext.SecUser
            .AsNoTracking()
            .Where(x => userUids.Contains(x.Uid))
            .ToList();

        return result;
    }

    /// <summary>
    /// Получить пользователя по логину
    /// </summary>
    /// <param name="userLogin">Логин пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Данных пользователя или null</returns>
    public async Task<SecUser?> GetUser(string userLogin, CancellationToken ct)
        => await _getUserByLogin(_sphereContext, userLogin, ct);

    /// <summary>
    /// Добавить пользователя
    /// </summary>
    /// <param name="user">Данные пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Данные созданного пользователя или null</returns>
    public async Task<SecUser?> AddUser(SecUser user, CancellationToken ct)
    {
        // Database update errors are logged and turned into a null result. Any other exception
        // reaches the caller.
        try
        {
            await _sphereContext.AddAsync(user, ct);
            await _sphereContext.SaveChangesAsync(ct);
            return user;
        }
        catch (DbUpdateException dbUpdateException)
        {
            _logger.LogError(dbUpdateException.ToString());
            return null;
        }
    }

    /// <summary>
    /// Обновить дату согласия
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> UpdateDateContact(Guid userUid, CancellationToken ct)
    {
        try
        {
            // Loaded tracked, so that the change below is saved.
            var existsUser = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct);
            if (existsUser != null)
            {
                // DateContact stores local server time, including the time of day.
                existsUser.Datecontact = DateTime.Now;

                var success = await _sphereContext.SaveChangesAsync(ct);

                return success > 0;
            }

            return false;
        }
        catch (DbUpdateException dbUpdateException)
        {
            _logger.LogError(dbUpdateException.ToString());
            return false;
        }
    }

    /// <summary>
    /// Уволить пользователя
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="actionAuthor">Автор событий</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> DismissUser(Guid userUid, Guid actionAuthor, CancellationToken ct)
    {
        try
        {
            var user = await _sphereContext.SecUser
                .FirstOrDefaultAsync(x => x.Uid == userUid, ct);

            // Only an active user is deactivated. A missing or already dismissed user returns
            // false and nothing is written. Dismissal sets IsActive only, so the record is kept.
            if (user is { IsActive: true })
            {
                user.IsActive = false;

                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }

            return false;
        }
        catch (DbUpdateException dbUpdateException)
        {
            _logger.LogError(dbUpdateException.ToString());
            return false;
        }
    }

}
