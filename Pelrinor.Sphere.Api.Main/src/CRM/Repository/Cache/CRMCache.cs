/*
 * Keeps CRM partners and partner users in a distributed cache under three kinds of key: each
 * record by its Guid, a mapping from integer Id to that Guid, and, for users, a list of user Guids
 * per partner Guid. The update methods write the record together with its Id mapping. The delete
 * methods take only the Id, so they find the Guid through the mapping an earlier update stored.
 * All cache access goes through the GetEntry, SetEntry and RemoveEntry methods inherited from
 * CacheService. Every public method catches exceptions, logs them and returns null or false
 * instead of rethrowing.
 */
using System.Collections;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Caching.Distributed;

namespace Pelrinor.Sphere.Api.Main.Services.CRM.Repository.Cache;

[SphereService(ServiceLifetime.Scoped)]
public class CRMCache : CacheService
{
    private readonly ILogger<CRMCache> _logger;
    
    public CRMCache(
        IDistributedCache cache,
        ILogger<CRMCache> logger) : base(cache)
    {
        _logger = logger;
    }

    public async Task<CrmPartnerView?> GetPartnerByUid(Guid partnerUid, CancellationToken ct)
    {
        // An empty Guid returns null without reading the cache, which callers cannot tell apart
        // from a cache miss.
        if (partnerUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка запроса инфо о контрагенте с пустым Guid");
            return null;
        }
        
        try
        {
            var partner = await GetEntry<CrmPartnerView?>(CacheKeys.PartnerByUid(partnerUid), ct);
               return partner;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения контрагента {partnerUid} из кэша");
            return null;
        }
    }

    public async Task<CrmPartnerView?> UpdatePartner(CrmPartnerView partner)
    {
        if (partner == null!)
        {
            _logger.LogInformation("Попытка обновления несуществующего контрагента");
            return null;
        }
        
        try
        {
            // With GetValueOrDefault, a partner whose Uid is null is stored under the key for
            // Guid.Empty, and a null Id maps from 0.
            await SetEntry(CacheKeys.PartnerByUid(partner.Uid.GetValueOrDefault()), partner);
            // DeletePartner finds the entry by the partner's Id through this mapping.
            await SetEntry(CacheKeys.PartnerUidById(partner.Id.GetValueOrDefault()), partner.Uid.GetValueOrDefault());
            return partner;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при обновлении контрагента {partner.FullName} в кэше");
            return null;
        }
    }

    public async Task<bool> DeletePartner(int partnerId)
    {
        try
        {
            var partnerUid = await GetEntry<Guid>(CacheKeys.PartnerUidById(partnerId));
            // An empty Guid skips removing the record. The Id mapping is still removed and the
            // method returns true.
            if (partnerUid != Guid.Empty) await RemoveEntry(CacheKeys.PartnerByUid(partnerUid));
            await RemoveEntry(CacheKeys.PartnerUidById(partnerId));
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления контрагента {partnerId} из кэша");
            return false;
        }
    }

    public async Task<IEnumerable<CrmPartnerUser>?> GetPartnerUsersByPartner(Guid partnerUid,
        CancellationToken ct)
    {
        if (partnerUid == Guid.Empty)
        {
            _logger.LogInformation("Попытка поиска сотрудников контрагента по пустому Guid");
            return null;
        }
        
        try
        {
            var idList = await GetEntry<IEnumerable<Guid>>(CacheKeys.PartnerUsersUidsByPartnerUid(partnerUid), ct);
            // A missing list yields null, while a cached empty list yields an empty result.
            if (idList == null) return null;
                
            var result = new List<CrmPartnerUser>();
            foreach (var id in idList)
            {
                var partnerUser = await GetEntry<CrmPartnerUser?>(CacheKeys.PartnerUserByUid(id), ct);
                // If any listed user record is absent, the throw is caught below and the whole
                // result becomes null, so a partly cached list is never returned.
                if (partnerUser == null) throw new NullReferenceException(nameof(partnerUser));
                result.Add(partnerUser);
            }

            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка сотрудников для контрагента {partnerUid} из кэша");
            return null;
        }
    }

    public async Task<CrmPartnerUser?> UpdatePartnerUser(CrmPartnerUser? partnerUser)
    {
        if (null == partnerUser)
        {
            _logger.LogInformation("Попытка обновления несуществующего сотрудника контрагента");
            return null;
        }
        
        try
        {
            // A user without a Uid cannot be keyed, so it is skipped and null is returned without
            // logging.
            if (!partnerUser.Uid.HasValue)
            {
                return null;
            }
            
            await SetEntry(CacheKeys.PartnerUserByUid(partnerUser.Uid.Value), partnerUser);
            await SetEntry(CacheKeys.PartnerUserUidById(partnerUser.Id), partnerUser.Uid.Value);
            var partnerUsersUids = await GetEntry<IEnumerable<Guid>>(
                CacheKeys.PartnerUsersUidsByPartnerUid(partnerUser.PartnerUid ?? Guid.Empty));
            // The partner's user list is only extended when it is already cached. It is not
            // created here, so the record and its Id mapping stay cached even without a list.
            if (null == partnerUsersUids) return partnerUser;
            
            var tempList = new List<Guid>(partnerUsersUids);
            // This check keeps the list free of duplicates. For example, with a list [A, B],
            // adding C gives [A, B, C], while adding B again leaves it unchanged.
            if (tempList.Contains(partnerUser.Uid.Value)) return partnerUser;
            
            tempList.Add(partnerUser.Uid.Value);
            await SetEntry(CacheKeys.PartnerUsersUidsByPartnerUid(partnerUser.PartnerUid!.Value), tempList);

            return partnerUser;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления сотрудника {partnerUser.Displaytxt} контрагента {partnerUser.PartnerUid} в кэше");
            return null;
        }
    }

    public async Task<bool> DeletePartnerUser(int id)
    {
        try
        {
            var partnerUserUid = await GetEntry<Guid>(CacheKeys.PartnerUserUidById(id));
            // The Id mapping is removed first, so it is gone even if a later step throws.
            await RemoveEntry(CacheKeys.PartnerUserUidById(id));
            if (partnerUserUid != Guid.Empty)
            {
                var partnerUser = await GetEntry<CrmPartnerUser?>(CacheKeys.PartnerUserByUid(partnerUserUid));
                if (partnerUser != null)
                {
                    // The record is removed, then its Uid is taken out of the partner's list, and
                    // the list is rewritten only if it held that Uid.
                    await RemoveEntry(CacheKeys.PartnerUserByUid(partnerUser.Uid ?? Guid.Empty));
                    var partnerUsersUids = await GetEntry<IEnumerable<Guid>>(
                        CacheKeys.PartnerUsersUidsByPartnerUid(partnerUser.PartnerUid ?? Guid.Empty));
                    if (partnerUsersUids != null)
                    {
                        var tempList = new List<Guid>(partnerUsersUids);
                        if (tempList.Contains(partnerUser.Uid!.Value))
                        {
                            tempList.Remove(partnerUser.Uid.Value);
                            await SetEntry(CacheKeys.PartnerUsersUidsByPartnerUid(partnerUser.PartnerUid ?? Guid.Empty), tempList);
                        }
                    }
                }
            }

            // Returns true also when nothing for this Id was cached.
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления сотрудника контрагента {id}");
            return false;
        }
    }
}
