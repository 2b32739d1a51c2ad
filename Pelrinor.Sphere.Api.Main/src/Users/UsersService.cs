using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Users;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Pelrinor.Sphere.Api.Main.Services.Users.Repository;

namespace Pelrinor.Sphere.Api.Main.Services.Users;

/// <summary>
/// Сервис работы с пользователями
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class UsersService
{
    /// <summary>
    /// Репозиторий пользователей
    /// </summary>
    private readonly UsersRepository _repository;

    private readonly SubstitutionsService _subsService;

    private readonly RolesService _rolesService;

    private readonly IHttpContextAccessor _httpContextAccessor;
    
    private readonly ILogger<UsersService> _logger;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="repository">Репозиторий пользователей</param>
    /// <param name="substitutionsService">Сервис замещений</param>
    /// <param name="rolesService">Сервис ролей</param>
    /// <param name="httpContextAccessor">Запрос, в котором работает сервис</param>
    /// <param name="logger">Логировщик сервиса</param>
    public UsersService(UsersRepository repository, SubstitutionsService substitutionsService, RolesService rolesService,
        IHttpContextAccessor httpContextAccessor, ILogger<UsersService> logger)
    {
        _repository = repository;
        _subsService = substitutionsService;
        _rolesService = rolesService;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Авторизация пользователя по login и password
    /// </summary>
    /// <param name="userLogin">логин</param>
    /// <param name="password">пароль</param>
    /// <param name="ct">token отмены запроса</param>
    /// <returns>возвращаем обьект корисувача безопасности для списка</returns>
    public async Task<SecUser?> AuthUser(string userLogin, string password, CancellationToken ct = default)
    {
        // An empty login or password is refused before any repository call, so an empty password
        // can never reach the check against a stored password.
        if (string.IsNullOrEmpty(userLogin) || string.IsNullOrEmpty(password))
            return null;

        var user = await _repository.GetUser(userLogin, ct);

        // The pattern match covers two cases at once: a login that matches no user (null) and a
        // user whose IsActive flag is not true. Both return null, so the caller cannot tell an
        // unknown login from a deactivated account or a wrong password.
        if (user is not {IsActive: true})
            return null;

        // The password is checked only after the user is known to exist and be active, so an
        // inactive account is refused before its password is ever compared.
        return user.CheckPwd(password) ? user : null;
    }

    /// <summary>
    /// Получить список всех пользователей
    /// </summary>
    /// <param name="isActive">Признак активности</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetAllUsers(bool? isActive, CancellationToken ct = default)
    {
        var users = await _repository.GetUsersAsync(isActive, ct);

        return users;
    }
    
    /// <summary>
    /// Отдает список всех пользователей постранично
    /// </summary>
    /// <param name="args">Параметры отображения пользователей</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetAllUsersLazy(LazyLoadArgs args, CancellationToken ct = default)
    {
        // Null arguments give null without a repository call.
        if (args == null)
            return null;

        var users = await _repository.GetUsersListAsync(args, ct);

        return users;
    }

    /// <summary>
    /// Получение списка пользователей, найденных по строке поиска
    /// </summary>
    /// <param name="searchPattern">Строка поиска</param>
    /// <param name="isActive">Признак активности</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> FindUsers(string searchPattern, bool? isActive, CancellationToken ct = default)
    {
        // An empty pattern is logged and gives null instead of searching, so an empty string never
        // turns into a query that matches everything.
        if (string.IsNullOrEmpty(searchPattern))
        {
            _logger.LogInformation("Попытка поиска пользователей по несуществующей или пустой строке");
            return null;
        }

        var users = await _repository.GetUsersAsync(isActive, searchPattern, ct);

        return users;
    }
    
    /// <summary>
    /// Список пользователей в области с разбивкой по страницам
    /// </summary>
    /// <param name="args">Параметры отображения пользователей</param>
    /// <param name="domainUid">Uid области</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей в области</returns>
    public async Task<IEnumerable<SecUser>?> GetUsersFromDomainLazy(LazyLoadArgs args, Guid? domainUid, CancellationToken ct = default)
    {
        // Both the paging arguments and the domain are required; a missing domain gives null
        // rather than an empty list, so callers can tell missing input apart from an empty domain.
        if (args == null || !domainUid.HasValue)
            return null;

        var userList = await _repository.GetUsersForDomainAsync(domainUid.Value, args, ct);
        
        return userList;
    }
    
    /// <summary>
    /// Получает количество пользователей в области
    /// </summary>
    /// <param name="domainUid">Uid области</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Количество пользователей в области</returns>
    public async Task<int?> GetUsersCountFromDomain(Guid? domainUid, CancellationToken ct = default)
    {
        // A missing domain gives null rather than zero, so callers can tell missing input from a
        // domain with no users.
        if (!domainUid.HasValue)
            return null;

        var userCount = await _repository.GetAllUsersCountAsync(domainUid.Value, ct);

        return userCount;
    }

    /// <summary>
    /// Получить данные пользователя по uid
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Данные пользователя</returns>
    public async Task<SecUser?> GetUser(Guid userUid, CancellationToken ct = default)
    {
        // Guid.Empty is treated as "no user given" and logged, and null is returned without a
        // repository call; this is also the path that UpdateUserPwd relies on.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения пользователя по Guid без указания Guid");
            return null;
        }
        
        var user = await _repository.GetUser(userUid, ct);

        return user;
    }

    /// <summary>
    /// Получить пользователя по логину
    /// </summary>
    /// <param name="userLogin">Логин пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Данные пользователя</returns>
    public async Task<SecUser?> GetUser(string userLogin, CancellationToken ct = default)
    {
        // An empty or null login gives null without a repository call.
        if (string.IsNullOrEmpty(userLogin))
        {
            _logger.LogInformation("Попытка получения пользователя по логину без указания логина");
            return null;
        }
        
        var user = await _repository.GetUser(userLogin, ct);

        return user;
    }

    /// <summary>
    /// Получает список пользователей по идентификаторам
    /// </summary>
    /// <param name="userUids">Список Guid пользователей</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetUsers(IEnumerable<Guid> userUids, CancellationToken ct = default)
    {
        // No check is made on userUids here; null or empty input goes straight to the repository.
        var users = await _repository.GetUsers(userUids, ct);
        return users;
    }

    /// <summary>
    /// Заполняет имена авторов (SecUser.Displaytxt по Guid автора; null, где автора нет)
    /// </summary>
    /// <param name="items">Записи</param>
    /// <param name="authorUid">Guid автора записи</param>
    /// <param name="setAuthorName">Запись имени автора</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Те же записи</returns>
    public async Task<T[]> FillAuthorNames<T>(T[] items, Func<T, Guid?> authorUid, Action<T, string?> setAuthorName,
        CancellationToken ct = default)
    {
        var authorUids = items.Select(authorUid).Where(x => x.HasValue).Select(x => x.Value).Distinct().ToArray();
        var names = (await GetUsers(authorUids, ct) ?? Enumerable.Empty<SecUser>())
            .ToDictionary(x => x.Uid, x => x.Displaytxt);
        foreach (var item in items)
            setAuthorName(item, authorUid(item) is { } uid ? names.GetValueOrDefault(uid) : null);
        return items;
    }

    /// <summary>
    /// Получить количество пользователей по данным отображения списка
    /// </summary>
    /// <param name="args">Параметры отображения пользователей</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Количество записей</returns>
    public async Task<int?> GetUsersCount(LazyLoadArgs args, CancellationToken ct = default)
    {
        // args is passed on without a null check, unlike GetAllUsersLazy.
        var count = await _repository.GetUsersCount(args, ct);
        return count;
    }

    /// <summary>
    /// Добавление пользователя
    /// </summary>
    /// <param name="user">Данные пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Данные нового пользователя</returns>
    public async Task<SecUser?> AddUser(SecUser? user, CancellationToken ct = default)
    {
        // A null user is logged and null is returned, so nothing is saved and CreateDate is not
        // set.
        if (user == null)
        {
            _logger.LogInformation("Попытка добавления несуществующего пользователя");
            return null;
        }
        
        // The creation date is always set by the service, so any CreateDate the caller sent is
        // replaced before the user is saved.
        user.CreateDate = DateTime.Now;
        var outUser = await _repository.AddUserAsync(user, ct);

        return outUser;
    }

    /// <summary>
    /// Изменение данных пользователя
    /// </summary>
    /// <param name="user">Данные пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Данные пользователя</returns>
    public async Task<SecUser?> UpdateUser(SecUser? user, CancellationToken ct = default)
    {
        // A null user is logged and null is returned without a repository call.
        if (user == null)
        {
            _logger.LogInformation("Попытка обновления несуществующего пользователя");
            return null;
        }

        var outUser = await _repository.UpdateUser(user, ct);

        return outUser;
    }

    /// <summary>
    /// Обновление пароля пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="currPwd">Текущий пароль</param>
    /// <param name="newPwd">Новый пароль</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак обновления</returns>
    public async Task<bool> UpdateUserPwd(Guid userUid, string? currPwd, string? newPwd, CancellationToken ct = default)
    {
        // Trimmed copies of both passwords are used only for the empty check; the comparison and
        // the stored new password use the values exactly as given. For example, "  abc " is
        // compared and saved as "  abc ".
        var trimmedCurrPwd = currPwd?.Trim();
        var trimmedNewPwd = newPwd?.Trim();

        // The empty check follows the trim, so a value made only of spaces counts as empty and the
        // change is refused.
        if (string.IsNullOrEmpty(trimmedNewPwd) || string.IsNullOrEmpty(trimmedCurrPwd))
            return false;

        // The service's own GetUser is used, so an empty userUid returns null here and the method
        // returns false without a repository lookup.
        var user = await GetUser(userUid, ct);
        
        if (user == null)
            return false;
        
        // The current password must match before the new one is written; a wrong current password
        // gives false, the same result as a missing user or empty input.
        if (!user.CheckPwd(currPwd))
            return false;
        
        // The repository result is returned as it stands, so false here can also come from the
        // write itself.
        var res = await _repository.UpdatePassword(userUid, newPwd, ct);
        return res;
    }

    /// <summary>
    /// Удалить пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак удаления</returns>
    public async Task<bool> RemoveUser(Guid userUid, CancellationToken ct = default)
    {
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка удаления пользователя без указания Guid пользователя");
            return false;
        }

        var removalResult = await _repository.RemoveUser(userUid, ct);
        // A false result from the repository ends the method with false, and the substitutions
        // step below is skipped.
        if (!removalResult)
            return false;
        
        // После удаления пользователя удаляются все замещения, которые принадлежали пользователю
        await _subsService.RemoveAllSubstitutions(userUid);

        return true;
    }
    
    /// <summary>
    /// Обновление области видимости пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="domainUid">Uid области видимости</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности обновления</returns>
    public async Task<bool> UpdateUserDomain(Guid userUid, Guid domainUid, CancellationToken ct = default)
    {
        // Both Guids are required. The log message includes the values received, so it shows which
        // of the two was empty.
        if (userUid == Guid.Empty || domainUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка обновления области записи пользователя без указания Guid пользователя ({userUid}) или Guid области ({domainUid})");
            return false;
        }

        var removalResult = await _repository.UpdateUserDomainUid(userUid, domainUid, ct);
        return removalResult;
    }

    /// <summary>
    /// Обновить дату последней активности пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности обновления</returns>
    public async Task<bool> UpdateDateContact(Guid userUid, CancellationToken ct = default)
    {
        // An empty Guid is refused with false, so the last activity date is never written for a
        // missing user.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка обновления даты контакта пользователя без указания Guid пользователя");
            return false;
        }
        
        var removalResult = await _repository.FixLastConnectionDate(userUid, ct);
        return removalResult;
    }

    /// <summary>
    /// Получить список пользователей для роли
    /// </summary>
    /// <param name="roleUid">Uid роли</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetUsersForRole(Guid roleUid, CancellationToken ct = default)
    {
        // An empty role Guid gives null rather than an empty list.
        if (roleUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса списка пользователей для роли без указания Guid роли");
            return null;
        }
        
        var users = await _repository.GetUsersForRoleAsync(roleUid, ct);

        return users;
    }

    /// <summary>
    /// Получить список пользователей для подразделения
    /// </summary>
    /// <param name="orgUnitUid">Uid подразделения</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetUsersForOrgUnit(Guid orgUnitUid, CancellationToken ct = default)
    {
        if (orgUnitUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса списка пользователей для подразделения без указания Guid подразделения");
            return null;
        }
        
        var users = await _repository.GetUsersByOrgUnitAsync(orgUnitUid, ct);

        return users;
    }

    /// <summary>
    /// Получить список пользователей для канцелярии
    /// </summary>
    /// <param name="departmentUid">Uid канцелярии</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>?> GetUsersForDepartment(Guid departmentUid, CancellationToken ct = default)
    {
        if (departmentUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса списка пользователей для канцелярии без указания Guid канцелярии");
            return null;
        }
        
        var users = await _repository.GetUsersByDepartmentUidAsync(departmentUid, ct);

        return users;
    }

    /// <summary>
    /// Клонирование пользователя (создание копии указанного пользователя с доп. ролями)
    /// </summary>
    /// <param name="userUid">Uid основного пользователя</param>
    /// <param name="currentUserUid">Uid аутентифицированного в системе пользователя</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Созданный пользователь</returns>
    /// <exception cref="ClonedUserHasNoRolesException">Исключение: у создаваемого пользователя не найдены роли</exception>
    /// <exception cref="CloneCreatingException">Исключение: ошибка создания клона учетной записи</exception>
    /// <exception cref="RoleUidListParsingException">Исключение: ошибка парсинга UIDов ролей</exception>
    /// <exception cref="RoleNotExistsException">Исключение: указанная роль не найдена в системе</exception>
    public async Task<SecUser?> CloneUser(Guid userUid, Guid currentUserUid, CancellationToken ct = default)
    {
        // Only the source user is checked here; an empty userUid gives null without cloning.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка дублирования пользователя без указания Guid пользователя");
            return null;
        }

        // currentUserUid is passed on without an empty check here, unlike userUid. The exceptions
        // listed in the summary come from the repository and are not caught in this method.
        var createdUser = await _repository.DuplicateUser(userUid, currentUserUid, ct);
        return createdUser;
    }

    /// <summary>
    /// Перевод пользователя в подразделения и канцелярию указанного пользователя
    /// </summary>
    /// <param name="userUid">Uid переводимого пользователя</param>
    /// <param name="sampleUserUid">Uid пользователя-образца</param>
    /// <param name="createNew">Создавать нового</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Обновлённые данные пользователя</returns>
    public async Task<SecUser?> TransferUserToSubdivision(Guid userUid, Guid sampleUserUid, bool createNew, CancellationToken ct = default)
    {
        // Both the transferred user and the sample user must be given; either one empty returns
        // null without a repository call.
        if (userUid == Guid.Empty || sampleUserUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка перевода поьзователя в подразделения другого пользователя без указания Guid (пользователь - {userUid}, образец - {sampleUserUid})");
            return null;
        }

        // createNew is passed on unchanged; only the two Guids are checked before the call.
        var updatedUser = await _repository.SetUserFromSampleUser(userUid, sampleUserUid, createNew, ct);
        return updatedUser;
    }

    /// <summary>
    /// Увольнение пользователя из системы
    /// </summary>
    /// <param name="userUid">Uid увольняемого пользователя</param>
    /// <param name="actionAuthor">Uid пользователя, вызвавшего увольнение</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности увольнения</returns>
    public async Task<bool> DismissUser(Guid userUid, Guid actionAuthor, CancellationToken ct = default)
    {
        // Both the dismissed user and the author of the action must be given; an empty author Guid
        // refuses the dismissal just as an empty user Guid does.
        if (userUid == Guid.Empty || actionAuthor == Guid.Empty)
        {
            _logger.LogInformation($"Попытка увольнения пользователя {userUid} пользователем {actionAuthor} без указания Guid пользователя");
            return false;
        }

        var dismissionResult = await _repository.DismissUserAsync(userUid, actionAuthor, ct);
        // As with removal, a false result stops the method before substitutions are touched.
        if (!dismissionResult)
            return false;
        
        // Substitutions are disabled rather than removed here, because a dismissed user is kept in
        // the system. This runs only after the repository confirms the dismissal, so a failed
        // dismissal never switches off the user's substitutions.
        await _subsService.DisableAllSubstitutions(userUid);
        
        return true;
    }

    /// <summary>
    /// Получить список делегирования для указанного пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="withDisabled">Признак "Включая отключённых"</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список делегирования</returns>
    public async Task<IEnumerable<SecUser>?> GetDelegateList(Guid userUid, bool withDisabled = false, CancellationToken ct = default)
    {
        // withDisabled defaults to false, so by default the repository is asked without disabled
        // entries.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка получения списка делегирования для пользователя без указания Guid пользователя");
            return null;
        }

        var users = await _repository.GetForDelegatesAsync(userUid, withDisabled, ct);

        return users;
    }

    /// <summary>
    /// Добавление делегирования
    /// </summary>
    /// <param name="mainUid">Основной пользователь</param>
    /// <param name="subUid">Пользователь, которому делегируются полномочия</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности добавления</returns>
    public async Task<bool> AddDelegate(Guid mainUid, Guid subUid, CancellationToken ct = default)
    {
        // Both sides of the delegation must be given; either one empty gives false without a
        // repository call.
        if (mainUid == Guid.Empty || subUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка добавления несуществующего делегирования (основной - {mainUid}, исполняющий - {subUid})");
            return false;
        }

        var addResult = await _repository.AddDelegateAsync(mainUid, subUid, ct);

        return addResult;
    }

    /// <summary>
    /// Удаление делегирования
    /// </summary>
    /// <param name="mainUid">Основной пользователь</param>
    /// <param name="subUid">Пользователь, которому делегируются полномочия</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности удаления</returns>
    public async Task<bool> RemoveDelegate(Guid mainUid, Guid subUid, CancellationToken ct = default)
    {
        // The same rule as in AddDelegate: either Guid empty gives false.
        if (mainUid == Guid.Empty || subUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка удаления несуществующего делегирования (основной - {mainUid}, исполняющий - {subUid})");
            return false;
        }

        var removalResult = await _repository.DeleteDelegateAsync(mainUid, subUid, ct);

        return removalResult;
    }

    /// <summary>
    /// Получает список доверенных пользователей для указанного пользователя
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="withDisabled">Признак "включая отключённых"</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список доверенных пользователей</returns>
    public async Task<IEnumerable<TrustUser>?> GetTrustUsers(Guid userUid, bool withDisabled = false, CancellationToken ct = default)
    {
        // null here means the user Guid was missing, not that the user trusts no one.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса списка доверенных для пользователя без указания Guid пользователя");
            return null;
        }

        var users = await _repository.GetTrustUsersList(userUid, withDisabled, ct);
        return users;
    }
    
    /// <summary>
    /// Получает список пользователей, доверяющих указанному пользователю
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="withDisabled">Признак "включая отключённых"</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Список пользователей, доверяющих указанному пользователю</returns>
    public async Task<IEnumerable<TrustUser>?> GetTrustingUsers(Guid userUid, bool withDisabled = false, CancellationToken ct = default)
    {
        // This is the reverse direction of GetTrustUsers: it lists the users who trust userUid,
        // not the users userUid trusts.
        if (userUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса списка лиц, доверяющих пользователю без указания Guid пользователя");
            return null;
        }

        var users = await _repository.GetTrustUsersAsync(userUid, withDisabled, ct);
        return users;
    }
    
    /// <summary>
    /// Добавляет доверенного пользователя для указанного
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="mainUid">Uid основного (доверяющего) пользователя</param>
    /// <param name="canSignDocs">Признак "Может подписывать документы"</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности добавления</returns>
    public async Task<bool> AddTrustUser(Guid userUid, Guid mainUid, bool canSignDocs, CancellationToken ct = default)
    {
        // Note the argument order: userUid is the trusted user and mainUid is the one who trusts.
        // canSignDocs is passed on unchanged.
        if (userUid == Guid.Empty || mainUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка добавления пользователя ({userUid}) в список доверенных пользователя ({mainUid}) без указания Guid");
            return false;
        }

        var addResult = await _repository.AddUserToSendersListAsync(mainUid, userUid, canSignDocs, ct);
        return addResult;
    }
    
    /// <summary>
    /// Удаляет доверенного пользователя у указанного
    /// </summary>
    /// <param name="userUid">Uid доверенного пользователя</param>
    /// <param name="mainUid">Uid пользователя, у которого удаляется доверенный</param>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Признак успешности удаления доверенного пользователя</returns>
    public async Task<bool> RemoveTrustUser(Guid userUid, Guid mainUid, CancellationToken ct = default)
    {
        // The same argument order as in AddTrustUser; either Guid empty gives false.
        if (userUid == Guid.Empty || mainUid == Guid.Empty)
        {
            _logger.LogInformation($"Попытка удаления пользователя ({userUid}) из списка доверенных пользователя ({mainUid}) без указания Guid");
            return false;
        }

        var removeResult = await _repository.DeleteUserSenderAsync(mainUid, userUid, ct);
        return removeResult;
    }

    /// <summary>
    /// Пользователь текущего запроса (по логину, с которым он вошел)
    /// </summary>
    /// <param name="ct">Токен задачи</param>
    /// <returns>Данные пользователя или null вне запроса и для неизвестного логина</returns>
    public async Task<SecUser?> GetCurrentUser(CancellationToken ct = default) =>
        await GetUser(_httpContextAccessor.HttpContext?.User.Identity?.Name, ct);

    /// <summary>
    /// Есть ли у пользователя текущего запроса роль уровня level (сам или по замещению)
    /// </summary>
    /// <param name="level">Уровень</param>
    /// <param name="ct">Токен задачи</param>
    public async Task<bool> CheckUserLevel(SecRoleLevel level, CancellationToken ct = default)
    {
        var user = await GetCurrentUser(ct);
        if (user == null)
            return false;

        var roles = await _rolesService.GetRolesForUser(user.Uid, ct);
        return roles?.Any(x => x?.Alias == level.ToString()) == true;
    }
}
