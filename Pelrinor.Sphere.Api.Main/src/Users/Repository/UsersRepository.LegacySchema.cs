/*
 * Queries and edits user accounts through sphereContext. It covers listing, searching and counting
 * users; changing a password or domain; cloning a user or moving one to another user's unit and
 * department; delegation links in SecOrgUserDelegates; trust links in SecOrgUserTrusts; and
 * deleting a user together with dependent rows. Writes first look users up by Uid through
 * _getUserByUid, and the link tables then store those users' row Ids. AddDelegate builds on
 * GetTrustUsers and GetDelegateList to decide which users may become a delegate. DeleteUserAsync
 * wraps the counterparty removals and row deletions in a transaction with a savepoint and clears
 * the unit cache only after commit.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Users;
using Pelrinor.Sphere.Api.Main.ActionFilters.Attributes;
using Pelrinor.Sphere.Api.Main.Exceptions.Common;
using Pelrinor.Sphere.Api.Main.Services.Users.Repository.Cache;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;


namespace Pelrinor.Sphere.Api.Main.Services.Users.Repository;

/// <summary>
/// Members of UsersRepository that stay out of the build (see README): the legacy ones written over a
/// user schema that sphereContext does not hold, and the removal of a user with its counterparty.
/// </summary>
public partial class UsersRepository
{
    /// <summary>
    /// Получение списка учётных записей
    /// </summary>
    /// <param name="isActive">Только активные записи</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список учётных записей</returns>
    public async Task<IEnumerable<SecUser>> GetAllUsers(bool? isActive, CancellationToken ct)
    {
        // Users with IdOrgType 1 are left out of this list. A null isActive returns active and
        // inactive users alike. The results are untracked, so edits to them are not saved through
        // this context.
        var entities = await _sphereContext.SecUsers
            .AsNoTracking()
            .Include(x => x.SecUserRoles)
            .Include(x => x.IdActiveDirectoryNavigation)
            .Where(x => x.IdOrgType != 1
                        && (!isActive.HasValue || x.IsActive == isActive))
            .ToArrayAsync(ct);

        return entities;
    }

    /// <summary>
    /// Получение списка учётных записей с прогрузкой
    /// </summary>
    /// <param name="args">Параметры прогрузки</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список учётных записей</returns>
    public async Task<IEnumerable<SecUser>> GetAllUsersLazy(LazyLoadArgs args, CancellationToken ct)
    {
        // args.Apply shapes the query by the lazy-load arguments, and its out value is not used
        // here. Unlike GetAllUsers, this query is tracked.
        var result = args.Apply(_sphereContext.SecUsers
                .Include(x => x.SecUserRoles)
                .Include(x => x.IdActiveDirectoryNavigation)
                .Where(x => x.IdOrgType != 1),
            out _);

        return await result.ToArrayAsync(ct);
    }

    /// <summary>
    /// Поиск пользователей
    /// </summary>
    /// <param name="searchPattern">Паттерн для поиска</param>
    /// <param name="isActive">Только активные записи</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результаты поиска</returns>
    public async Task<IEnumerable<SecUser>> FindUsers(
        string searchPattern,
        bool? isActive,
        CancellationToken ct)
    {
        // Filters are added one by one so each can be skipped: a null isActive or an empty pattern
        // leaves its filter out.
        var result = _sphereContext.SecUsers
            .AsNoTracking()
            .Include(x => x.SecUserRoles)
            .Include(x => x.IdActiveDirectoryNavigation)
            .Where(x => x.IdOrgType != 1);

        if (isActive.HasValue)
        {
            result = result
                .Where(x => x.IsActive == isActive);
        }

        if (!string.IsNullOrEmpty(searchPattern))
        {
            // Case-insensitive substring match, done by lowering both sides. For example, pattern
            // 'ENG' matches the description 'Chief engineer'. Users with no description never
            // match a non-empty pattern.
            result = result
                .Where(x => x.FullDescription != null && x.FullDescription.ToLower().Contains(searchPattern.ToLower()));
        }

        return await result.ToArrayAsync(ct);
    }

    /// <summary>
    /// Получение списка пользователей в указанном домене.
    /// </summary>
    /// <param name="args">Параметры прогрузки.</param>
    /// <param name="domainUid">UID целевого домена.</param>
    /// <param name="ct">Токен.</param>
    /// <returns>Список пользователей.</returns>
    public async Task<IEnumerable<SecUser>> GetUsersFromDomainLazy(LazyLoadArgs args, Guid domainUid, CancellationToken ct)
    {
        // The domain test follows IdActiveDirectoryNavigation, so users with no domain link are
        // not returned.
        var result = args.Apply(_sphereContext.SecUsers
                .Include(x => x.SecUserRoles)
                .Include(x => x.IdActiveDirectoryNavigation)
                .Where(x => x.IdOrgType != 1 && x.IdActiveDirectoryNavigation.Uid == domainUid),
            out _);

        return await result.ToArrayAsync(ct);
    }

    /// <summary>
    /// Количество пользователей в указанном домене.
    /// </summary>
    /// <param name="domainUid">UID целевого домена.</param>
    /// <param name="ct">Токен.</param>
    /// <returns>Количество пользователей.</returns>
    public async Task<int?> GetUsersCountFromDomain(Guid domainUid, CancellationToken ct)
    {
        // Same filter as GetUsersFromDomainLazy without the lazy-load arguments, so the count
        // covers the whole domain rather than one page.
        var result = _sphereContext.SecUsers.Count(x => x.IdOrgType != 1 && x.IdActiveDirectoryNavigation.Uid == domainUid);
        return result;
    }

    /// <summary>
    /// Обновить пароль пользователя
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="userPwd">Пароль пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> UpdateUserPwd(Guid userUid, string userPwd, CancellationToken ct)
    {
        try
        {
            // userPwd is assigned exactly as received, with no transformation in this method, and
            // PwdDate takes today's server date.
            var existsUser = await _getUserByUid(_sphereContext, userUid, ct);
            if (existsUser != null)
            {
                existsUser.UserPwd = userPwd;
                existsUser.PwdDate = DateOnly.FromDateTime(DateTime.Now);

                // SaveChanges reports the rows written. A second call on the same day with the
                // same password changes nothing, saves nothing and returns false. Only
                // DbUpdateException is caught; other errors propagate.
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
    /// Обновить домен пользователя
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="domainUid">Уникальный идентификатор домена</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> UpdateUserDomain(Guid userUid, Guid domainUid, CancellationToken ct)
    {
        try
        {
            var existsUser = await _getUserByUid(_sphereContext, userUid, ct);
            // Both the user and the domain must exist. The user stores the domain's row Id, not
            // its Uid.
            var domain = await _sphereContext.SecActiveDirectories.FirstOrDefaultAsync(x => x.Uid == domainUid, ct);
            if (existsUser != null
                && domain != null)
            {
                existsUser.IdActiveDirectory = domain.Id;

                var success = await _sphereContext.SaveChangesAsync(ct);

                // Returns false when the user already belongs to this domain, since no change is
                // saved.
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
    /// Получить список пользователей по UID роли
    /// </summary>
    /// <param name="roleUid">UID роли</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей, назначенных на роль</returns>
    public async Task<IEnumerable<SecUser>> GetUsersForRole(Guid roleUid, CancellationToken ct)
    {
        // The filtered Include loads only the roles that match roleUid, so each returned user's
        // SecUserRoles holds that role alone. Unlike the listing methods, this does not exclude
        // IdOrgType 1.
        var result = await _sphereContext.SecUsers
            .Include(x => x.SecUserRoles.Where(y => y.IdOrgTypeNavigation.Uid == roleUid))
            .Where(x => x.SecUserRoles.Any(y => y.IdOrgTypeNavigation.Uid == roleUid))
            .ToArrayAsync(ct);

        return result;
    }

    /// <summary>
    /// Получить список пользователей по UID организационной структуры
    /// </summary>
    /// <param name="orgUnitUid">UID оргструктуры</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей, состоящих в оргструктуре</returns>
    public async Task<IEnumerable<SecUser>> GetUsersForOrgUnit(Guid orgUnitUid, CancellationToken ct)
    {
        // Matched through the unit navigation by Uid; the users come back tracked, without
        // navigations loaded.
        var result = await _sphereContext.SecUsers
            .Where(x => x.IdOrgUnitNavigation.Uid == orgUnitUid)
            .ToArrayAsync(ct);

        return result;
    }

    /// <summary>
    /// Получить список пользователей по UID департамента
    /// </summary>
    /// <param name="departmentUid">UID департамента</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей, состоящих в департаменте</returns>
    public async Task<IEnumerable<SecUser>> GetUsersForDepartment(Guid departmentUid, CancellationToken ct)
    {
        var result = await _sphereContext.SecUsers
            .Where(x => x.IdDepartmentNavigation.Uid == departmentUid)
            .ToArrayAsync(ct);

        return result;
    }

    /// <summary>
    /// Клонирование пользователя
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="currentUserUid">Текущий пользователь</param>
    /// <param name="ct">Токен</param>
    /// <returns>Данные клона пользовательской записи</returns>
    public async Task<SecUser?> CloneUser(Guid userUid, Guid currentUserUid, CancellationToken ct)
    {
        try
        {

            // The source is loaded with roles, role types, unit and department. The copy below
            // uses only its scalar fields and the IdOrgType and IsDefault values of each role.
            var sourceUser = await _sphereContext.SecUsers
                .Include(x => x.SecUserRoles)
                .ThenInclude(y => y.IdOrgTypeNavigation)
                .Include(y => y.IdOrgUnitNavigation)
                .Include(y => y.IdDepartmentNavigation)
                .FirstOrDefaultAsync(x => x.Uid == userUid,
                    ct);

            if (sourceUser != null)
            {
                // The clone gets a new Uid, and its login gets a suffix: login 'operator' becomes
                // 'operator_Клон'. Tab number, password date, contact date and CertChance are
                // cleared, and IsExistsAvator is set to false. The remaining listed fields,
                // including the password value, are copied, and roles become new rows.
                var user = new SecUser
                {
                    IdActiveDirectory = sourceUser.IdActiveDirectory,
                    IdDepartment = sourceUser.IdDepartment,
                    IdOrgType = sourceUser.IdOrgType,
                    IdOrgUnit = sourceUser.IdOrgUnit,
                    ObjectAttributes = sourceUser.ObjectAttributes,
                    FullDescription = sourceUser.FullDescription,
                    DelegatesMask = sourceUser.DelegatesMask,
                    IsActive = sourceUser.IsActive,
                    MaxLevelList = sourceUser.MaxLevelList,
                    NumberTab = null,
                    PositionName = sourceUser.PositionName,
                    IsBook = sourceUser.IsBook,
                    IdOpf = sourceUser.IdOpf,
                    IdOrganization = sourceUser.IdOrganization,
                    IdOuauthor = sourceUser.IdOuauthor,
                    IdOwner = sourceUser.IdOwner,
                    IsExistsAvator = false,
                    IsPrivate = sourceUser.IsPrivate,
                    OpfDescription = sourceUser.OpfDescription,
                    OrganizationDescription = sourceUser.OrganizationDescription,
                    SoundSignal = sourceUser.SoundSignal,
                    SoundType = sourceUser.SoundType,
                    SyncMode = sourceUser.SyncMode,
                    TrusteeMask = sourceUser.TrusteeMask,
                    Uid = Guid.NewGuid(),
                    UserLogin = $"{sourceUser.UserLogin}_Клон",
                    UserOu = sourceUser.UserOu,
                    UserPwd = sourceUser.UserPwd,
                    PwdDate = null,
                    DateContact = null,
                    CertPerson = sourceUser.CertPerson,
                    CertChance = null,
                    SecUserRoles = sourceUser.SecUserRoles.Select(x => new SecUserRole
                    {
                        IdOrgType = x.IdOrgType,
                        IsDefault = x.IsDefault
                    })
                        .ToList()
                };

                // Adding the new user also inserts its new role rows, which are linked to it when
                // saved.
                await _sphereContext.AddAsync(user, ct);
                await _sphereContext.SaveChangesAsync(ct);
                return user;
            }
        }
        catch (DbUpdateException dbUpdateException)
        {
            // Null comes back when the source user is missing or the save throws
            // DbUpdateException; other exceptions propagate.
            _logger.LogError(dbUpdateException.ToString());
            return null;
        }

        return null;
    }

    /// <summary>
    /// Перенести пользователя в подразделение
    /// </summary>
    /// <param name="userUid">UID пользователя</param>
    /// <param name="sampleUserUid">UID образца</param>
    /// <param name="createNew">Создать новую запись</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<SecUser?> TransferUserToSubdivision(Guid userUid, Guid sampleUserUid, bool createNew, CancellationToken ct)
    {
        try
        {
            // Loaded tracked, so the in-place transfer below can save the changed links.
            var user = await _sphereContext.SecUsers
                .Include(x => x.SecUserRoles)
                .Include(x => x.IdOrgUnitNavigation)
                .Include(x => x.IdDepartmentNavigation)
                .Include(x => x.IdActiveDirectoryNavigation)
                .FirstOrDefaultAsync(x => x.Uid == userUid, ct);

            var sampleUser = await _sphereContext.SecUsers
                .Include(j => j.IdOrgUnitNavigation)
                .Include(j => j.IdDepartmentNavigation)
                .FirstOrDefaultAsync(x => x.Uid == sampleUserUid, ct);

            if (user != null
                && sampleUser != null)
            {
                // createNew copies the user as CloneUser does, with the suffix _Clone instead of
                // _Клон, and places the copy in the sample's unit and department; the original
                // user is left unchanged.
                if (createNew)
                {
                    user = new SecUser
                    {
                        IdActiveDirectory = user.IdActiveDirectory,
                        IdDepartment = user.IdDepartment,
                        IdOrgType = user.IdOrgType,
                        IdOrgUnit = user.IdOrgUnit,
                        ObjectAttributes = user.ObjectAttributes,
                        FullDescription = user.FullDescription,
                        DelegatesMask = user.DelegatesMask,
                        IsActive = user.IsActive,
                        MaxLevelList = user.MaxLevelList,
                        NumberTab = null,
                        PositionName = user.PositionName,
                        IsBook = user.IsBook,
                        IdOpf = user.IdOpf,
                        IdOrganization = user.IdOrganization,
                        IdOuauthor = user.IdOuauthor,
                        IdOwner = user.IdOwner,
                        IsExistsAvator = false,
                        IsPrivate = user.IsPrivate,
                        OpfDescription = user.OpfDescription,
                        OrganizationDescription = user.OrganizationDescription,
                        SoundSignal = user.SoundSignal,
                        SoundType = user.SoundType,
                        SyncMode = user.SyncMode,
                        TrusteeMask = user.TrusteeMask,
                        Uid = Guid.NewGuid(),
                        UserLogin = $"{user.UserLogin}_Clone",
                        UserOu = user.UserOu,
                        UserPwd = user.UserPwd,
                        PwdDate = null,
                        DateContact = null,
                        CertPerson = user.CertPerson,
                        CertChance = null,
                        IdOrgUnitNavigation = sampleUser.IdOrgUnitNavigation,
                        IdDepartmentNavigation = sampleUser.IdDepartmentNavigation,
                        SecUserRoles = user.SecUserRoles.Select(x => new SecUserRole
                        {
                            IdOrgType = x.IdOrgType,
                            IsDefault = x.IsDefault
                        })
                            .ToList()
                    };

                    await _sphereContext.AddAsync(user, ct);
                    await _sphereContext.SaveChangesAsync(ct);
                    return user;
                }

                // Otherwise the existing user moves: pointing the navigations at the sample's
                // tracked unit and department makes EF update the user's foreign keys on save.
                user.IdOrgUnitNavigation = sampleUser.IdOrgUnitNavigation;
                user.IdDepartmentNavigation = sampleUser.IdDepartmentNavigation;

                await _sphereContext.SaveChangesAsync(ct);
                return user;
            }

            // Null when either the user or the sample user is missing.
            return null;
        }
        catch (DbUpdateException dbUpdateException)
        {
            _logger.LogError(dbUpdateException.ToString());
            return null;
        }
    }

    /// <summary>
    /// Получить список делегирования
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="withDisabled">Признак выборки отключенных пользователей</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<SecUser>> GetDelegateList(Guid userUid, bool withDisabled, CancellationToken ct)
    {
        var result = new List<SecUser>();

        try
        {
            // Collects both directions of delegation: users who delegated to this user and users
            // this user delegated to. Union drops duplicates, so a pair linked both ways appears
            // once. The query runs synchronously via ToArray.
            var items = _sphereContext.SecUsers
                .Include(x => x.SecOrgUserDelegateIdMainNavigations)
                .Include(x => x.SecOrgUserDelegateIdSubNavigations)
                .Where(x => x.Uid == userUid)
                .SelectMany(
                    x =>
                        x.SecOrgUserDelegateIdSubNavigations.Select(
                            y => y.IdMainNavigation)
                        .Union(
                            x.SecOrgUserDelegateIdMainNavigations.Select(
                                y => y.IdSubNavigation)))
                .ToArray();

            // withDisabled false keeps only active users.
            result.AddRange(items
                .Where(x => withDisabled || x.IsActive)
                .ToArray());

            return result;
        }
        catch (Exception exception)
        {
            // Any error is logged and gives an empty list, which looks the same as having no
            // delegations.
            _logger.LogError(exception.ToString());
        }

        return result;
    }

    /// <summary>
    /// Добавление делегирования
    /// </summary>
    /// <param name="mainUid">Уникальный идентификатор главного пользователя</param>
    /// <param name="subUid">Уникальный идентификатор подчинённого</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> AddDelegate(Guid mainUid, Guid subUid, CancellationToken ct)
    {
        try
        {
            // Candidates are main's trustees without signing rights, plus users already linked to
            // main by delegation, both lists including disabled users.
            var trusting = await GetTrustUsers(mainUid, true, ct);
            var delegates = await GetDelegateList(mainUid, true, ct);

            var trustingUsers =
                trusting.Where(x => x.CanSignDocs == false).Select(x => x.User)
                    .Union(delegates)
                    .Select(x => x!.Uid);

            // The request is refused unless subUid is among the users GetUsers returns for those
            // candidates and differs from mainUid.
            var subUsers = await GetUsers(trustingUsers, ct);

            if (!subUsers.Any(x => x.Uid == subUid)
                || mainUid == subUid)
            {
                return false;
            }

            var mainUser = await _getUserByUid(_sphereContext, mainUid, ct);
            var subUser = subUsers.FirstOrDefault(x => x.Uid == subUid);

            if (mainUser != null
                && subUser != null
                && mainUser.Uid != subUser.Uid)
            {
                // The link row stores the database Ids of both users, with main in IdMain and sub
                // in IdSub.
                await _sphereContext.SecOrgUserDelegates.AddAsync(
                    new SecOrgUserDelegate
                    {
                        IdMain = mainUser.Id,
                        IdSub = subUser.Id
                    },
                    ct);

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

    /// <summary>
    /// Удаление делегирования
    /// </summary>
    /// <param name="mainUid">Уникальный идентификатор главного пользователя</param>
    /// <param name="subUid">Уникальный идентификатор подчинённого</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> RemoveDelegate(Guid mainUid, Guid subUid, CancellationToken ct)
    {
        try
        {
            var mainUser = await _getUserByUid(_sphereContext, mainUid, ct);
            var subUser = await _getUserByUid(_sphereContext, subUid, ct);

            if (mainUser != null
                && subUser != null
                && mainUser.Uid != subUser.Uid)
            {
                // The link is searched as main→sub first and then in reverse, so either order of
                // the two Uids removes it. At most one row is removed per call.
                var delegate_ = await _sphereContext.SecOrgUserDelegates
                    .FirstOrDefaultAsync(x =>
                        x.IdMain == mainUser.Id
                        && x.IdSub == subUser.Id,
                        ct);

                if (delegate_ != null)
                {
                    _sphereContext.SecOrgUserDelegates.Remove(delegate_);
                    await _sphereContext.SaveChangesAsync(ct);
                }
                else
                {
                    delegate_ = await _sphereContext.SecOrgUserDelegates
                        .FirstOrDefaultAsync(x =>
                                x.IdMain == subUser.Id
                                && x.IdSub == mainUser.Id,
                            ct);

                    if (delegate_ != null)
                    {
                        _sphereContext.SecOrgUserDelegates.Remove(delegate_);
                        await _sphereContext.SaveChangesAsync(ct);
                    }
                    else
                    {
                        // False when no link exists in either direction.
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }
        catch (DbUpdateException dbUpdateException)
        {
            _logger.LogError(dbUpdateException.ToString());
            return false;
        }
    }

    /// <summary>
    /// Получить список доверенных лиц
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="withDisabled">Признак выборки отключенных пользователей</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<TrustUser>> GetTrustUsers(Guid userUid, bool withDisabled, CancellationToken ct)
    {
        var result = new List<TrustUser>();

        try
        {
            var sourceUser = await _getUserByUid(_sphereContext, userUid, ct);

            if (sourceUser != null)
            {
                // Trustees: rows where this user is the trustor, each returned with its
                // CanSignDocs flag.
                var items = _sphereContext.SecOrgUserTrusts
                    .Include(x => x.IdTrusteeNavigation)
                    .Where(x => x.IdTrustor == sourceUser.Id)
                    .Select(x => new TrustUser
                    {
                        User = x.IdTrusteeNavigation,
                        CanSignDocs = x.CanSignDocs
                    })
                    .ToArray();

                // withDisabled false keeps only trustees whose account is active.
                result.AddRange(items
                    .Where(x => withDisabled || x.User!.IsActive)
                    .ToArray());
            }

            return result;
        }
        catch (Exception exception)
        {
            // Errors give an empty list, as in GetDelegateList.
            _logger.LogError(exception.ToString());
        }

        return result;
    }

    /// <summary>
    /// Получить список доверителей
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="withDisabled">Признак выборки отключенных пользователей</param>
    /// <param name="ct">Токен</param>
    /// <returns>Список пользователей</returns>
    public async Task<IEnumerable<TrustUser>> GetTrustingUsers(Guid userUid, bool withDisabled, CancellationToken ct)
    {
        var result = new List<TrustUser>();

        try
        {
            var sourceUser = await _getUserByUid(_sphereContext, userUid, ct);

            if (sourceUser != null)
            {
                // Mirror of GetTrustUsers: rows where this user is the trustee, returning the
                // trustors.
                var items = _sphereContext.SecOrgUserTrusts
                    .Include(x => x.IdTrustorNavigation)
                    .Where(x => x.IdTrustee == sourceUser.Id)
                    .Select(x => new TrustUser
                    {
                        User = x.IdTrustorNavigation,
                        CanSignDocs = x.CanSignDocs
                    })
                    .ToArray();

                result.AddRange(items
                    .Where(x => withDisabled || x.User!.IsActive)
                    .ToArray());
            }

            return result;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception.ToString());
        }

        return result;
    }

    /// <summary>
    /// Добавление доверенного лица
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="mainUid">Уникальный идентификатор главного пользователя</param>
    /// <param name="canSignDocs">Признак возможности подписывания документов</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> AddTrustUser(Guid userUid, Guid mainUid, bool canSignDocs, CancellationToken ct)
    {
        try
        {
            var sourceUser = await _getUserByUid(_sphereContext, userUid, ct);
            var subUser = await _getUserByUid(_sphereContext, mainUid, ct);

            if (sourceUser != null && subUser != null)
            {
                // userUid is stored as the trustor and mainUid as the trustee.
                await _sphereContext.SecOrgUserTrusts.AddAsync(new SecOrgUserTrust
                {
                    IdTrustor = sourceUser.Id,
                    IdTrustee = subUser.Id,
                    CanSignDocs = canSignDocs
                });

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

    /// <summary>
    /// Удаление доверенного лица
    /// </summary>
    /// <param name="userUid">Уникальный идентификатор пользователя</param>
    /// <param name="mainUid">Уникальный идентификатор главного пользователя</param>
    /// <param name="ct">Токен</param>
    /// <returns>Результат операции</returns>
    public async Task<bool> RemoveTrustUser(Guid userUid, Guid mainUid, CancellationToken ct)
    {
        try
        {
            var sourceUser = await _getUserByUid(_sphereContext, userUid, ct);
            var subUser = await _getUserByUid(_sphereContext, mainUid, ct);

            if (sourceUser != null && subUser != null)
            {
                // As in RemoveDelegate, the link is matched in both directions, trustor→trustee
                // first, but here by the users' Uids through the navigations rather than by row
                // Ids.
                var trustUser = await _sphereContext.SecOrgUserTrusts
                    .FirstOrDefaultAsync(x =>
                            x.IdTrustorNavigation.Uid == sourceUser.Uid
                            && x.IdTrusteeNavigation.Uid == subUser.Uid,
                        ct);

                if (trustUser != null)
                {
                    _sphereContext.SecOrgUserTrusts.Remove(trustUser);
                    await _sphereContext.SaveChangesAsync(ct);
                }
                else
                {
                    trustUser = await _sphereContext.SecOrgUserTrusts
                        .FirstOrDefaultAsync(x =>
                                x.IdTrustorNavigation.Uid == subUser.Uid
                                && x.IdTrusteeNavigation.Uid == sourceUser.Uid,
                            ct);

                    if (trustUser != null)
                    {
                        _sphereContext.SecOrgUserTrusts.Remove(trustUser);
                        await _sphereContext.SaveChangesAsync(ct);
                    }
                    else
                    {
                        // False when no trust link exists in either direction.
                        return false;
                    }
                }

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

    /// <summary>
    /// Удаление пользователя. При невозможности удаления откат всех изменений.
    /// </summary>
    /// <param name="userUid">Id пользователя, которого нужно удалить</param>
    /// <param name="currentUserUid">Id пользователя от имени которого осуществляется операция, для удаления из контрагентов</param>
    /// <param name="ct"></param>
    /// <returns></returns>
    public async Task<SecUser?> DeleteUserAsync(Guid userUid, Guid currentUserUid, CancellationToken ct = default)
    {
        try
        {
            // The user is read before the transaction starts; the reads of roles, unit links and
            // sender lists below run inside it.
            var user = await _sphereContext.SecUser.FirstOrDefaultAsync(x => x.Uid == userUid, ct);
            if (user == null)
                return null;
            var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
            var userRoles = await _sphereContext.SecUserRole.Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);
            var unitUsers = await _sphereContext.OrgUnitUser.Where(x => x.UserUid == userUid)
                .ToArrayAsync(ct);
            var userSenders = await _sphereContext.SecUserSendersList
                .Where(x => x.SubUid == userUid || x.MainUid == userUid)
                .ToArrayAsync(ct);
            // The savepoint is set after the reads, so rolling back to it undoes the counterparty
            // removals and deletions. The transaction is then disposed without a commit.
            transaction.CreateSavepoint("DeleteUser");
            // Unit Uids are kept now because the unit links are deleted below, and their cache
            // entries are cleared after the commit.
            var orgId = unitUsers.Select(x => x.OrgunitUid).ToArray();
            try
            {
                // If the user has a counterparty, it is first removed from each of its monitoring
                // points. Each removal is made on behalf of currentUserUid, with a message naming
                // the user, tube and monitoring level. The first failed removal rolls back and
                // returns null.
                var agent = user.SecUserAgent;
                if (agent != null)
                {
                    var monitorPoints = await _contractsRepository.GetMonitorPointByAgentUidAsync(agent.AgnAgent, ct);
                    foreach (var monitorPoint in monitorPoints)
                    {
                        var message =
                            "Удаление контрагента пользователя " + user + ".\n" +
                            $"   Пробирка {monitorPoint.Tube}, уровень мониторинга {monitorPoint.MonitLevel}";
                        var result =
                            await _contractsRepository.DeleteAgentFromMonitorPointAsync(monitorPoint.MonitKey,
                                agent.AgnAgent,
                                currentUserUid,
                                message, ct);
                        if (result.HasError)
                        {
                            transaction.RollbackToSavepoint("DeleteUser");
                            await transaction.DisposeAsync();
                            return null;
                        }
                    }
                }

                // Dependent rows are removed together with the user in one SaveChanges, and the
                // transaction commits. The user is then detached, so the returned object is no
                // longer tracked.
                _sphereContext.SecUserRole.RemoveRange(userRoles);
                _sphereContext.OrgUnitUser.RemoveRange(unitUsers);
                _sphereContext.SecUserSendersList.RemoveRange(userSenders);
                _sphereContext.SecUser.Remove(user);
                await _sphereContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                _sphereContext.Entry(user).State = EntityState.Detached;
                // Cache entries of the user's former units are cleared only after the commit, so a
                // failed deletion leaves the cache unchanged.
                foreach (var o in orgId)
                    await _orgUnitsRepository.RemoveUnitFromCacheAsync(o);

                return user;
            }
            catch (Exception e)
            {
                // Any error after the savepoint, whether from the contracts repository or from the
                // save, rolls back to it and returns null.
                _logger.LogError(e, $"Ошибка удаления пользователя {user.Displaytxt} Id = {user.Uid}");
                transaction.RollbackToSavepoint("DeleteUser");
                await transaction.DisposeAsync();
                return null;
            }
        }
        catch (Exception e)
        {
            // Errors outside the inner block, such as in the initial reads, are logged and give
            // null.
            _logger.LogError(e, $"Ошибка при удалении пользователя {userUid}");
            return null;
        }
    }
}
