/*
 * Routes domain queries and edits to DomainsRepository, adding argument checks in front of some
 * calls. Methods that take an empty Guid, a null domain or null lazy-load arguments return null,
 * or false for the document links, before the repository is called, and most of these also log an
 * information message. GetAllDomainsTree reads the same flat list as GetAllDomains and turns it
 * into tree nodes. The only state is the repository and logger given to the constructor.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Extensions.ModelsExtesions;
using Pelrinor.Sphere.Api.Main.Services.Domains.Repository;
using AppDomain = Pelrinor.Sphere.Api.Data.Models.AppDomain;

namespace Pelrinor.Sphere.Api.Main.Services.Domains
{
    /// <summary>
    /// The attribute is given ServiceLifetime.Scoped, so each scope gets its own instance along
    /// with the repository it holds.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class DomainsService
    {
        private readonly DomainsRepository _repository;
        private readonly ILogger<DomainsService> _logger;

        public DomainsService(
            DomainsRepository repository,
            ILogger<DomainsService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        public async Task<AppDomain?> GetDomainByUid(Guid domainUid, CancellationToken ct = default)
        {
            var domain = await _repository.GetDomainByUid(domainUid, ct);
            return domain;
        }

        public async Task<IEnumerable<AppDomain>?> GetAllDomains(CancellationToken ct = default)
        {
            var domains = await _repository.GetAllDomains(ct);
            return domains;
        }

        /// <summary>
        /// Returns the same domains as GetAllDomains, arranged as tree nodes instead of a flat
        /// list.
        /// </summary>
        public async Task<IEnumerable<TreeNode<AppDomain>>?> GetAllDomainsTree(CancellationToken ct = default)
        {
            var domains = await _repository.GetAllDomains(ct);
            // Each domain's Id, CatId and Name go to ToTreeNodes through the three selectors. When
            // the repository returns null, the ?. operator gives null rather than an empty tree.
            return domains?.ToTreeNodes(d => d.Id, p => p.CatId, p => p.Name);
        }

        /// <summary>
        /// Unlike the Guid-based lookups, this method does not check the id before passing it to
        /// the repository.
        /// </summary>
        public async Task<AppDomain?> GetDomainById(int domainId, CancellationToken ct = default)
        {
            var domain = await _repository.GetDomainById(domainId, ct);
            return domain;
        }

        /// <summary>
        /// An empty role Guid is logged and turned into null. The caller cannot tell this apart
        /// from a null returned by the repository.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetDomainsForRole(Guid roleUid, CancellationToken ct = default)
        {
            if (roleUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения областей для роли без указания Guid роли");
                return null;
            }
            var domains = await _repository.GetDomainsForRole(roleUid, ct);
            return domains;
        }

        /// <summary>
        /// subType defaults to None and is passed to the repository unchanged. It only changes how
        /// the user's domains are selected there.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetDomainsForUser(Guid userUid, SubstitutionTypes subType = SubstitutionTypes.None, CancellationToken ct = default)
        {
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения областей для пользователя без указания Guid пользователя");
                return null;
            }
            var domains = await _repository.GetDomainsForUser(userUid, subType, ct);
            return domains;
        }

        /// <summary>
        /// This method keeps the same guard and defaults as GetDomainsForUser but asks the
        /// repository only for the domains' Guids.
        /// </summary>
        public async Task<IEnumerable<Guid>?> GetDomainsUidsForUser(Guid userUid, SubstitutionTypes subType = SubstitutionTypes.None, CancellationToken ct = default)
        {
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения Guid'ов областей для пользователя без указания Guid пользователя");
                return null;
            }
            var domains = await _repository.GetDomainsUidsForUser(userUid, subType, ct);
            return domains;
        }

        public async Task<IEnumerable<AppDomain>?> GetChildDomains(int id, CancellationToken ct = default)
        {
            var childDomains = await _repository.GetChildDomains(id, ct);
            return childDomains;
        }

        public async Task<IEnumerable<AppDomain>?> GetAllDomainsLazy(LazyLoadArgs args, CancellationToken ct = default)
        {
            // A null args skips the repository call and yields null. The parameter type does not
            // allow null, but this check handles a caller that passes it anyway.
            var domains = args is null ? null : await _repository.GetAllDomainsLazy(args, ct);
            return domains;
        }

        public async Task<IEnumerable<AppDomain>?> GetDomainsForDocument(Guid docUid, CancellationToken ct = default)
        {
            if (docUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения областей для документа без указания Guid документа");
                return null;
            }
            var domains = await _repository.GetDomainsForDocument(docUid, ct);
            return domains;
        }

        /// <summary>
        /// A null domain is logged and answered with null instead of being passed on. Otherwise the
        /// returned object is whatever the repository reports as added.
        /// </summary>
        public async Task<AppDomain?> AddDomain(AppDomain domain, CancellationToken ct = default)
        {
            if(domain is null)
            {
                _logger.LogInformation("Попытка добавления несуществующей области");
                return null;
            }
            var addedDomain = await _repository.AddDomain(domain, ct);
            return addedDomain;
        }

        /// <summary>
        /// This uses the same null guard as AddDomain. The updated entity comes from the
        /// repository.
        /// </summary>
        public async Task<AppDomain?> UpdateDomain(AppDomain domain, CancellationToken ct = default)
        {
            if (domain is null)
            {
                _logger.LogInformation("Попытка обновления несуществующей области");
                return null;
            }
            var updatedDomain = await _repository.UpdateDomain(domain, ct);
            return updatedDomain;
        }

        /// <summary>
        /// A null catId is forwarded as is. The bool comes straight from the repository's result.
        /// </summary>
        public async Task<bool> MoveDomainToCat(int domainId, int? catId, CancellationToken ct = default)
        {
            var isMoved = await _repository.MoveDomainToCat(domainId, catId, ct);
            return isMoved;
        }

        public async Task<bool> RemoveDomain(int domainId, CancellationToken ct = default)
        {
            var isRemoved = await _repository.RemoveDomain(domainId, ct);
            return isRemoved;
        }

        /// <summary>
        /// Both the document and domain Guids must be non-empty, or the method returns false
        /// without calling the repository. userUid is not checked and is forwarded even when empty.
        /// </summary>
        public async Task<bool> AddDocumentToDomain(Guid docUid, Guid domainUid, Guid userUid, CancellationToken ct = default)
        {
            if (docUid == Guid.Empty || domainUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка добавления области документа без указания Guid документа $({docUid}) или области (${domainUid})");
                return false;
            }
            var result = await _repository.AddDocumentToDomain(docUid, domainUid, userUid, ct);
            return result;
        }

        /// <summary>
        /// Removal uses the same two-Guid guard as AddDocumentToDomain but takes no user Guid.
        /// </summary>
        public async Task<bool> RemoveDocumentFromDomain(Guid docUid, Guid domainUid, CancellationToken ct = default)
        {
            if (docUid == Guid.Empty || domainUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка удаления области документа без указания Guid документа $({docUid}) или области (${domainUid})");
                return false;
            }
            var result = await _repository.RemoveDocumentFromDomain(docUid, domainUid, ct);
            return result;
        }
    }
}
