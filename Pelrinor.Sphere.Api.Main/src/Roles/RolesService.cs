/*
 * Exposes role queries and changes as a scoped service. Most methods forward straight to
 * RolesRepository and return its result unchanged. Methods that need a role, domain, user or
 * document Guid first reject Guid.Empty, and AddRole and UpdateRole first reject a null role. A
 * rejected call is logged at information level and answers null or false without reaching the
 * repository. GetOrgRole is the only method built on another method here: it reads
 * GetRolesForDomain and picks the role whose Alias matches a SecRoleLevel name.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Roles.Repository;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.Main.Services.Roles
{
    /// <summary>
    /// Уровни ролей администрирования: уровень держит роль (SecRole), чей Alias равен имени уровня
    /// </summary>
    public enum SecRoleLevel
    {
        /// <summary>
        /// Полный администратор
        /// </summary>
        FullAdmin,

        /// <summary>
        /// Администратор области (ведет ее документы)
        /// </summary>
        MiddleAdmin
    }

    /// <summary>
    /// The attribute carries ServiceLifetime.Scoped, the lifetime this service is declared with for
    /// dependency injection.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class RolesService
    {
        /// <summary>
        /// All data access goes through this repository; the service keeps no state of its own
        /// beyond these two dependencies.
        /// </summary>
        private readonly RolesRepository _repository;
        private readonly ILogger<RolesService> _logger;

        public RolesService(RolesRepository repository, ILogger<RolesService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// No guard here: the repository result is returned as is.
        /// </summary>
        public async Task<IEnumerable<SecRole>> GetAllRoles(CancellationToken ct = default)
        {
            var result = await _repository.GetAllRoles(ct);
            return result;
        }

        /// <summary>
        /// A null catUid is not rejected; it is forwarded to the repository unchanged, and the
        /// result may itself be null.
        /// </summary>
        public async Task<IEnumerable<SecRole>?> GetChildRoles(Guid? catUid, CancellationToken ct = default)
        {
            var result = await _repository.GetChildRoles(catUid, ct);
            return result;
        }

        /// <summary>
        /// A null args returns null without a log entry, unlike the Guid guards below.
        /// </summary>
        public async Task<IEnumerable<SecRole>?> GetAllRolesLazy(LazyLoadArgs args, CancellationToken ct = default)
        {
            if (args == null)
            {
                return null;
            }

            var result = await _repository.GetAllRolesLazy(args, ct);
            return result;
        }

        /// <summary>
        /// Like GetAllRoles, this has no input to check and returns the repository result directly.
        /// </summary>
        public async Task<IEnumerable<SecRole>> GetAcceptMsgRoles(CancellationToken ct = default)
        {
            var result = await _repository.GetAcceptMsgRoles(ct);
            return result;
        }

        /// <summary>
        /// Guid.Empty is not checked here; it is passed on to the repository like any other id.
        /// </summary>
        public async Task<SecRole?> GetRole(Guid roleUid, CancellationToken ct = default)
        {
            var result = await _repository.GetRole(roleUid, ct);

            return result;
        }

        public async Task<IEnumerable<SecRole?>?> GetRolesForDomain(Guid domainUid, CancellationToken ct = default)
        {
            // Returning null rather than an empty list lets callers tell a missing domain id from
            // a domain with no roles, so GetOrgRole and other callers must handle null.
            if (domainUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка ролей для области без указания Guid области");
                return null;
            }

            var result = await _repository.GetRolesForDomain(domainUid, ct);

            return result;
        }

        /// <summary>
        /// Роль уровня level, связанная с областью domainUid (null, если у области такой нет)
        /// </summary>
        public async Task<SecRole?> GetOrgRole(SecRoleLevel level, Guid domainUid, CancellationToken ct = default)
        {
            // The level name is compared with string ==, which is ordinal and case-sensitive, and
            // null entries yield a null Alias that never matches. For example, MiddleAdmin over
            // roles with Alias "FullAdmin" and "MiddleAdmin" returns the second, but an Alias of
            // "middleadmin" would not match. If several roles share the alias, the first in
            // repository order wins; a null list, such as for Guid.Empty, gives null.
            var roles = await GetRolesForDomain(domainUid, ct);
            return roles?.FirstOrDefault(x => x?.Alias == level.ToString());
        }

        /// <summary>
        /// Область документа: та, куда он попал первой (null, если ни в одной)
        /// </summary>
        public async Task<Guid?> OrgRoleUidForDocUid(Guid docUid, CancellationToken ct = default)
        {
            // An empty document id short-circuits to null, the same value returned when the
            // document belongs to no domain.
            if (docUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения области документа без указания Guid документа");
                return null;
            }

            return await _repository.GetDomainUidForDocument(docUid, ct);
        }

        public async Task<IEnumerable<SecRole?>?> GetRolesForUser(Guid userUid, CancellationToken ct = default)
        {
            // An empty user id is logged and answered with null instead of querying the
            // repository.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка ролей для пользователя без указания Guid пользователя");
                return null;
            }

            var result = await _repository.GetRolesForUser(userUid, ct);

            return result;
        }

        public async Task<SecRole?> AddRole(SecRole role, CancellationToken ct = default)
        {
            // A null role gives null, which callers cannot tell apart from a null returned by the
            // repository.
            if (role == null)
            {
                _logger.LogInformation("Попытка добавления несуществующей роли");
                return null;
            }

            var result = await _repository.AddRole(role, ct);
            return result;
        }

        public async Task<SecRole?> UpdateRole(SecRole role, CancellationToken ct = default)
        {
            // Same null guard as AddRole; the repository result is returned unchanged.
            if (role == null)
            {
                _logger.LogInformation("Попытка обновления несуществующей роли");
                return null;
            }

            var result = await _repository.UpdateRole(role, ct);

            return result;
        }

        public async Task<bool> MoveRoleToCat(Guid roleUid, Guid? catUid, CancellationToken ct = default)
        {
            // Only roleUid is checked; a null catUid is forwarded as is.
            if (roleUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка перемещения роли без указания Guid роли");
                return false;
            }

            var result = await _repository.MoveRoleToCat(roleUid, catUid, ct);

            return result;
        }

        public async Task<bool> RemoveRole(Guid roleUid, CancellationToken ct = default)
        {
            // False here means either an empty id or a false answer from the repository.
            if (roleUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка удаления роли без указания Guid роли");
                return false;
            }

            var result = await _repository.RemoveRole(roleUid, ct);

            return result;
        }

        public async Task<bool> AddDomainToRole(Guid roleUid, Guid domainUid, CancellationToken ct = default)
        {
            // Both ids must be non-empty; the log message embeds both values so the missing one
            // can be seen.
            if (roleUid == Guid.Empty || domainUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка добавления области к роли без указания Guid роли ({roleUid}) или области ({domainUid})");
                return false;
            }

            var result = await _repository.AddDomainToRole(roleUid, domainUid, ct);
            return result;
        }

        public async Task<bool> RemoveDomainFromRole(Guid roleUid, Guid domainUid, CancellationToken ct = default)
        {
            // Same check as AddDomainToRole: either id being Guid.Empty rejects the call before
            // the repository.
            if (roleUid == Guid.Empty || domainUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка добавления области к роли без указания Guid роли ({roleUid}) или области ({domainUid})");
                return false;
            }

            var result = await _repository.RemoveDomainFromRole(roleUid, domainUid, ct);

            return result;
        }

        public async Task<bool> AddUserToRole(Guid roleUid, Guid userUid, CancellationToken ct = default)
        {
            // Both ids must be non-empty before the repository is asked to link the user to the
            // role.
            if (roleUid == Guid.Empty || userUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка добавления пользователя к роли без указания Guid роли ({roleUid}) или пользователя ({userUid})");
                return false;
            }

            var result = await _repository.AddUserToRole(roleUid, userUid, ct);

            return result;
        }

        public async Task<bool> RemoveUserFromRole(Guid roleUid, Guid userUid, CancellationToken ct = default)
        {
            // Same two-id check as AddUserToRole, returning false before any repository call.
            if (roleUid == Guid.Empty || userUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка добавления пользователя к роли без указания Guid роли ({roleUid}) или пользователя ({userUid})");
                return false;
            }

            var result = await _repository.RemoveUserFromRole(roleUid, userUid, ct);

            return result;
        }
    }
}
