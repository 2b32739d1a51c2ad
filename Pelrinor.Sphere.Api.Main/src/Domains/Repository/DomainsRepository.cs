/*
 * Reads and changes application domains (areas) and their links to roles, users and documents, all
 * through one EF Core context. Reads use untracked queries and return materialized arrays, while
 * writes go through the same context and end in SaveChangesAsync. Most methods catch any
 * exception, log it and return null or false, so a missing row and a failure look the same to
 * callers; the two user lookups have no such handler. Those user lookups widen the user with the
 * uids returned by the substitutions service, then map users to domain uids, and only
 * GetDomainsForUser goes on to load the domains themselves.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using AppDomain = Pelrinor.Sphere.Api.Data.Models.AppDomain;

namespace Pelrinor.Sphere.Api.Main.Services.Domains.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class DomainsRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly SubstitutionsService _substitutionsService;
        private readonly ILogger<DomainsRepository> _logger;

        public DomainsRepository(sphereContext sphereContext, SubstitutionsService dutiesService, ILogger<DomainsRepository> logger)
        {
            _sphereContext = sphereContext;
            _substitutionsService = dutiesService;
            _logger = logger;
        }



        /// <summary>
        /// Returns null both when no domain has this uid and when the query throws, including on
        /// cancellation, because the catch takes every Exception.
        /// </summary>
        public async Task<AppDomain?> GetDomainByUid(Guid domainUid, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking().FirstOrDefaultAsync(appDomains => appDomains.Uid == domainUid, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения области по {domainUid}");
                return null;
            }
        }
        /// <summary>
        /// Same lookup as GetDomainByUid but by the integer key; null again covers both no match
        /// and a logged failure.
        /// </summary>
        public async Task<AppDomain?> GetDomainById(int domainId, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking().FirstOrDefaultAsync(appDomains => appDomains.Id == domainId, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения области по {domainId}");
                return null;
            }
        }
        /// <summary>
        /// Loads the whole table untracked into an array; null means the query failed, while an
        /// empty array means there are no domains.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetAllDomains(CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking().ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка областей");
                return null;
            }
        }

        /// <summary>
        /// Returns only direct children, meaning rows whose CatId equals the given parent Id, so
        /// grandchildren are not included; a parent with no children yields an empty array.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetChildDomains(int id, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking().Where(d => d.CatId == id).ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка дочерних областей");
                return null;
            }
        }
        /// <summary>
        /// Hands the untracked query and the caller's args to LazyLoadAsync and returns what it
        /// produces; any exception from it is logged and turned into null.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetAllDomainsLazy(LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking().LazyLoadAsync(args, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения lazy списка областей");
                return null;
            }
        }

        /// <summary>
        /// Inner join of domains with role links on Uid = DomainUid, filtered by role. A domain
        /// appears once for each matching link row, and domains with no link to the role are left
        /// out.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetDomainsForRole(Guid roleUid, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking()
                .Join(_sphereContext.AppDomainRole.AsNoTracking(),
                      appDomains => appDomains.Uid, domainRoles => domainRoles.DomainUid,
                      (appDomains, domainRoles) => new { appDomains, domainRoles })
                .Where(h => h.domainRoles.RoleUid == roleUid)
                .Select(h => h.appDomains)
                .ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка областей для роли {roleUid}");
                return null;
            }
        }

        /// <summary>
        /// Метод для получения списка областей доступных для пользователя
        /// метод учитывает замещения
        /// attention! при передачи флаг WithSubs подразумевает возможность выполнения действий от имени входящего в замещение - увеличивает функционал...
        /// </summary>
        /// <param name="userUid"></param>
        /// <param name="subType"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<AppDomain>?> GetDomainsForUser(Guid userUid, SubstitutionTypes subType, CancellationToken ct)
        {
            // The user is always in the set, so their own domain links are found even with no
            // substitutes. Example: user A substituting for B and C gives {A, B, C}; Union drops
            // the repeat if A also comes back from the service.
            IEnumerable<Guid> subs = new List<Guid>() { userUid };
            switch (subType)
            {
                // SubstitutionTypes names kinds of substitution, not WithSubs/Byme: any kind adds
                // the users this user stands in for, None keeps the user's own areas.
                case not SubstitutionTypes.None:
                    var withSubs = await _substitutionsService.GetSubsForUser(userUid, ct);
                    subs = subs.Union(withSubs);
                    break;
            }
            // subs.Contains becomes an IN list over UserUid. The uids may repeat when several
            // users in the set share a domain, which is harmless because the second query again
            // filters with Contains.
            var uids = await _sphereContext.AppDomainUser.AsNoTracking().Where(au => subs.Contains(au.UserUid)).Select(au => au.AppDomainUid).ToArrayAsync(ct);
            return await _sphereContext.AppDomain.AsNoTracking().Where(d => uids.Contains(d.Uid)).ToArrayAsync(ct);

        }

        public async Task<IEnumerable<Guid>?> GetDomainsUidsForUser(Guid userUid, SubstitutionTypes subType, CancellationToken ct)
        {
            // Builds the same user set as GetDomainsForUser, so both methods consider the same
            // users for the same userUid and subType.
            IEnumerable<Guid> subs = new List<Guid>() { userUid };
            switch (subType)
            {
                case not SubstitutionTypes.None:
                    var withSubs = await _substitutionsService.GetSubsForUser(userUid, ct);
                    subs = subs.Union(withSubs);
                    break;
            }
            // Returns the raw AppDomainUid values without loading the domains. They are not
            // de-duplicated, so a domain linked to both the user and a substituted user appears
            // twice.
            var domainUids = await _sphereContext.AppDomainUser.AsNoTracking().Where(au => subs.Contains(au.UserUid)).Select(au => au.AppDomainUid).ToArrayAsync(ct);
            return domainUids;
        }

        /// <summary>
        /// Same join pattern as GetDomainsForRole, but over AppObjectDomain rows whose ObjectUid is
        /// the document.
        /// </summary>
        public async Task<IEnumerable<AppDomain>?> GetDomainsForDocument(Guid docUid, CancellationToken ct)
        {
            try
            {
                return await _sphereContext.AppDomain.AsNoTracking()
                .Join(_sphereContext.AppObjectDomain.AsNoTracking(),
                      appDomains => appDomains.Uid, appObjectDomains => appObjectDomains.DomainUid,
                      (appDomains, appObjectDomains) => new { appDomains, appObjectDomains })
                .Where(h => h.appObjectDomains.ObjectUid == docUid)
                .Select(h => h.appDomains)
                .ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка областей для документа {docUid}");
                return null;
            }
        }

        public async Task<AppDomain?> AddDomain(AppDomain domain, CancellationToken ct)
        {
            try
            {
                // Add marks the entity as Added. After SaveChangesAsync, store-generated keys are
                // written back into this same instance, which is then returned.
                _sphereContext.Add(domain);
                await _sphereContext.SaveChangesAsync(ct);
                return domain;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления области {domain.Name}");
                return null;
            }

        }
        public async Task<AppDomain?> UpdateDomain(AppDomain domain, CancellationToken ct)
        {
            try
            {
                // Update marks every property of the passed entity as modified, so all columns are
                // overwritten with its values; the instance must carry its key.
                _sphereContext.AppDomain.Update(domain);
                await _sphereContext.SaveChangesAsync(ct);
                return domain;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления области {domain.Name}");
                return null;
            }
        }
        public async Task<bool> MoveDomainToCat(int domainId, int? catId, CancellationToken ct)
        {
            try
            {
                // Projects only Id into a fresh AppDomain so the full row is not loaded; the
                // stub's other properties keep their default values.
                var domain = await _sphereContext.AppDomain.AsNoTracking().Where(x => x.Id == domainId).Select(x => new AppDomain() { Id = x.Id }).FirstOrDefaultAsync(ct);
                if (domain == null)
                    return false;
                _sphereContext.AppDomain.Attach(domain);
                domain.CatId = catId;
                // Setting CatId alone would not register as a change when moving to null, since
                // the stub's CatId already defaults to null. Forcing IsModified makes
                // SaveChangesAsync write only CatId. Example: domainId 5 with catId null updates
                // CatId to NULL for Id 5.
                _sphereContext.Entry(domain).Property(x => x.CatId).IsModified = true;
                await _sphereContext.SaveChangesAsync(ct);
                // Detaching drops the stub from the context, so a later Update or Attach of the
                // same Id through this context does not conflict with the partially filled tracked
                // instance.
                _sphereContext.Entry(domain).State = EntityState.Detached;
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка перемещения области {domainId} в родительскую область {catId}");
                return false;
            }
        }
        public async Task<bool> RemoveDomain(int domainId, CancellationToken ct)
        {
            try
            {
                // RemoveRange enumerates the query, loading matching rows into tracking before
                // deleting them. An unknown id matches nothing and still returns true.
                _sphereContext.AppDomain.RemoveRange(_sphereContext.AppDomain.Where(x => x.Id == domainId));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления области {domainId}");
                return false;
            }
        }
        public async Task<bool> AddDocumentToDomain(Guid docUid, Guid domainUid, Guid userUid, CancellationToken ct)
        {
            try
            {
                // Inserts only when no link between this document and domain exists, so repeated
                // calls leave one row. True is returned both when a row was added and when it
                // already existed.
                var any = await _sphereContext.AppObjectDomain.AsNoTracking().AnyAsync(x => x.ObjectUid == docUid && x.DomainUid == domainUid, ct);
                if (any == false)
                {
                    // DateCreate takes the server's local time, not UTC.
                    _sphereContext.AppObjectDomain.Add(new AppObjectDomain() { DateCreate = DateTime.Now, DomainUid = domainUid, ObjectUid = docUid, AuthorUid = userUid });
                    await _sphereContext.SaveChangesAsync(ct);
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления области {domainUid} для документа {docUid}");
                return false;
            }
        }

        public async Task<bool> RemoveDocumentFromDomain(Guid docUid, Guid domainUid, CancellationToken ct)
        {
            try
            {
                // Uses the same load-then-delete approach as RemoveDomain; a missing link is not
                // an error and yields true.
                _sphereContext.AppObjectDomain.RemoveRange(_sphereContext.AppObjectDomain.Where(x => x.ObjectUid == docUid && x.DomainUid == domainUid));
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления области {domainUid} для документа {docUid}");
                return false;
            }
        }
    }
}
