using Pelrinor.Sphere.Api.Main.Services.CRM.Repository.Cache;
using System.Collections;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.CRM.Repository;

/// <summary>
/// Репозиторий CRM
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class CRMRepository
{

    /// <summary>
    /// Контекст БД
    /// </summary>
    private readonly sphereContext _sphereContext;
    /// <summary>
    /// Кеш
    /// </summary>
    private readonly CRMCache _cache;
    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<CRMRepository> _logger;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="sphereContext">Контекст БД</param>
    /// <param name="cache">Кеш</param>
    /// <param name="logger">Логгер</param>
    public CRMRepository(
       sphereContext sphereContext,
        CRMCache cache,
        ILogger<CRMRepository> logger
        )
    {
        _sphereContext = sphereContext;
        _cache = cache;
        _logger = logger;
    }


    /* *************
     *             *
     *  Контагент  *
     *             *
     * *************/

    /// <summary>
    /// Добавляет контрагента в CRM
    /// </summary>
    /// <param name="partner">Экземпляр класса партнер</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Добавленный партнер</returns>
    public async Task<CrmPartnerView> AddPartner(CrmPartnerView partner, CancellationToken ct)
    {
        try
        {
            // Zeroing Id lets the database assign the key, so a client-supplied Id never reaches
            // the insert.
            partner.Id = 0;
            partner.DateAdd = DateTime.Now;
            
            // Implicit conversion from the view model to the table entity; only the entity type
            // can be added to CrmPartner.
            CrmPartner author = partner;

            _sphereContext.CrmPartner.Add(author);
            await _sphereContext.SaveChangesAsync(ct);

            // The cache entry is dropped before the read-back, so GetPartnerByUid misses the
            // cache, loads the fresh view row and stores it again.
            await _cache.DeletePartner(author.Id);
            // Reads back through GetPartnerByUid so the caller gets the view row (with any
            // computed or joined columns) rather than the entity just saved;
            // CancellationToken.None keeps a cancelled request from losing the result of an insert
            // that has already been committed.
            return await GetPartnerByUid(author.Uid, CancellationToken.None);
            
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления контрагента {partner.FullName}");
            return default;
        }
    }


    /// <summary>
    /// Обновляет сведения о контрагенте CRM
    /// </summary>
    /// <param name="partner">Экземпляр класса Партнер</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Обновленный экземпляр класса партнер</returns>
    public async Task<CrmPartnerView> UpdatePartner(CrmPartnerView partner, CancellationToken ct)
    {
        try
        {
            // Id null, 0 or below means the record was never saved; updating it would have no row to
            // match, so the call returns null instead.
            if (partner.Id.GetValueOrDefault() <= 0)
                return default;

            CrmPartner updatePartner = partner;
            // Update marks every property modified; DateAdd and AuthorUid are set when the partner
            // is created and are then excluded from the UPDATE, so values sent by the client for
            // them are ignored.
            _sphereContext.CrmPartner.Update(updatePartner);
            _sphereContext.Entry(updatePartner).Property(x => x.DateAdd).IsModified = false;
            _sphereContext.Entry(updatePartner).Property(x => x.AuthorUid).IsModified = false;
            await _sphereContext.SaveChangesAsync(ct);


            await _cache.DeletePartner(updatePartner.Id);
            // Same read-back as in AddPartner: the cache was just cleared, so this reloads the
            // view from the database and caches it again.
            return await GetPartnerByUid(updatePartner.Uid, CancellationToken.None);


        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при обновлении контрагента {partner.FullName}");
            return default;
        }
    }

    /// <summary>
    /// Удаляет контрагента из CRM
    /// </summary>
    /// <param name="partnerId">Ид контрагента</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<bool> DeletePartner(int partnerId, CancellationToken ct)
    {
        try
        {
            // Querying by Id rather than attaching a stub means a missing Id deletes nothing and
            // does not throw.
            _sphereContext.CrmPartner.RemoveRange(_sphereContext.CrmPartner.Where(x => x.Id == partnerId));
            await _sphereContext.SaveChangesAsync(ct);

            // The result depends on the cache removal, so an Id that was never cached can report
            // false even though the database call succeeded.
            return await _cache.DeletePartner(partnerId);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления контрагента {partnerId}");
            return default;
        }
    }

    /// <summary>
    /// Удаляет контрагентов из CRM
    /// </summary>
    /// <param name="partnersId">Ид контрагентов</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<bool> DeletePartners(IEnumerable<int> partnersId, CancellationToken ct)
    {
        try
        {
            // Each Id is saved separately, so an exception partway through leaves the earlier
            // deletions committed. Each deleted partner is cleared from the cache, as DeletePartner does.
            foreach (int partnerId in partnersId)
            {
                _sphereContext.CrmPartner.RemoveRange(_sphereContext.CrmPartner.Where(x => x.Id == partnerId));
                await _sphereContext.SaveChangesAsync(ct);
                await _cache.DeletePartner(partnerId);
            }

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка удаления контрагентов");
            return default;
        }
    }

    /// <summary>
    /// Возвращает контрагента
    /// </summary>
    /// <param name="partnerUid">Ид контрагента в CRM</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<CrmPartnerView> GetPartnerByUid(Guid partnerUid, CancellationToken ct)
    {
        try
        {
            // Cache first; on a miss the view row is read without tracking and then cached. A
            // partner missing from both returns null and is not cached.
            CrmPartnerView? partner = await _cache.GetPartnerByUid(partnerUid, ct);
            if (partner is null)
            {
                partner = await _sphereContext.CrmPartnerView.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Uid == partnerUid, ct);
                if (partner is not null)
                    await _cache.UpdatePartner(partner);
            }


            return partner;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения контрагента {partnerUid}");
            return default;
        }
    }

    /// <summary>
    /// Проверяет ИНН
    /// </summary>
    /// <param name="inn">ИНН</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>true или false</returns>
    public async Task<bool> CheckINN(string inn, CancellationToken ct)
    {
        try
        {
            // ILike runs a case-insensitive PostgreSQL match, so "ab12" and "AB12" count as the
            // same number. The value is not escaped, so % or _ in the input act as wildcards.
            // Returns true when the number is free; on error returns false, which reads as
            // "taken".
            return !await _sphereContext.CrmPartner.AsNoTracking().AnyAsync(x => EF.Functions.ILike(x.Inn, inn), ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка проверки ИНН: {inn}");
            return false;

        }
    }

    /// <summary>
    /// Возвращате список всех контрагентов. Ленивая загрузка.
    /// </summary>
    /// <param name="args">Параметры ленивой загрузки</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Список контрагентов</returns>
    public async Task<IEnumerable<CrmPartnerView>> GetPartnersLazy(LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            IEnumerable<CrmPartnerView> partners = await _sphereContext.CrmPartnerView.AsNoTracking().LazyLoadAsync(args, ct);

            return partners;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка контрагентов");
            return default;
        }
    }


    /// <summary>
    /// Возвращает количество контрагентов
    /// </summary>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<int?> GetPartnersCount(CancellationToken ct)
    {
        try
        {
            int count = await _sphereContext.CrmPartner.AsNoTracking().CountAsync(ct);

            return count;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения количества контрагентов");
            return default;
        }
    }

    /// <summary>
    /// Возвращает контрагентов в соответствии паттерном названия
    /// </summary>
    /// <param name="pattern">Паттерн</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Контрагенты</returns>
    public async Task<IEnumerable<CrmPartnerView>> FindPartners(string pattern, CancellationToken ct)
    {
        try
        {
            // Trimming keeps leading or trailing spaces from breaking the substring match; a null
            // pattern throws here and, caught below, gives null.
            pattern = pattern.Trim();

            // Each field is matched as %pattern% and case-insensitively, so "ооо" finds "ООО
            // Ромашка" by name, full name or tax number.
            CrmPartnerView[] partners = await _sphereContext.CrmPartnerView.AsNoTracking().Where(x =>
                    EF.Functions.ILike(x.Name, string.Format("%{0}%", pattern)) ||
                    EF.Functions.ILike(x.FullName, string.Format("%{0}%", pattern)) ||
                    EF.Functions.ILike(x.Inn, string.Format("%{0}%", pattern))
                    ).ToArrayAsync(ct);

            return partners;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка поиска контрагента {pattern}");
            return default;
        }
    }

    /// <summary>
    /// Поиск неиспользуемых контрагентов
    /// </summary>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<IEnumerable<CrmPartnerView>> GetUnUsedPartners(CancellationToken ct)
    {
        try
        {
            // Partner Uids are cast to Guid? so Except can compare them with the nullable OrgUid
            // columns. The query stays deferred and the database runs it as a single subquery: all
            // partners minus those referenced by a contract party or a letter participant.
            IQueryable<Guid?> partnersUids = _sphereContext.CrmPartner.AsNoTracking().Select(partner => (Guid?)partner.Uid)
                .Except(_sphereContext.DocContractParty.AsNoTracking().Where(contractParty => contractParty.OrgUid != null)
                    .Select(contractParty => contractParty.OrgUid)
                .Union(
                    _sphereContext.DocLetterParticipant.AsNoTracking()
                        .Where(letterParticipant => letterParticipant.OrgUid != null)
                        .Select(letterParticipant => letterParticipant.OrgUid)));


            // Returns view rows for partners that no contract or letter refers to; an empty result
            // means every partner is in use.
            return await _sphereContext.CrmPartnerView.AsNoTracking()
                .Where(x => partnersUids.Contains(x.Uid))
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка при поиске неиспользуемых контрагентов");
            return default;
        }
    }

    /* **********************
     *                      *
     *  Типы организаций   *
     *                      *
     * **********************/

    /// <summary>
    /// Добавляет тип организации (CRM)
    /// </summary>
    /// <param name="type">Экземпляр класса CrmPartnerType</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<CrmPartnerType> AddPartnerType(CrmPartnerType type, CancellationToken ct)
    {
        try
        {
            _sphereContext.CrmPartnerType.Add(type);
            await _sphereContext.SaveChangesAsync(ct);

            return type;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления типа организации");
            return default;
        }
    }

    /// <summary>
    /// Обновляет тип организации (CRM)
    /// </summary>
    /// <param name="type">Экземпляр класса CrmPartnerType</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<CrmPartnerType> UpdatePartnerType(CrmPartnerType type, CancellationToken ct)
    {
        try
        {
            _sphereContext.CrmPartnerType.Attach(type);
            // Only Name and FullName are marked modified on the attached entity, so no other
            // column of the type is written.
            _sphereContext.Entry(type).Property(x => x.Name).IsModified = true;
            _sphereContext.Entry(type).Property(x => x.FullName).IsModified = true;
            await _sphereContext.SaveChangesAsync(ct);

            // Detached so the same context can later attach another instance with this key without
            // a tracking conflict.
            _sphereContext.Entry(type).State = EntityState.Detached;

            return type;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка обновления типа организации");
            return default;
        }
    }

    /// <summary>
    /// Удаляет тип контрагента, если он не используется контрагентами
    /// </summary>
    /// <param name="partnerTypeId">Ид типа контрагента</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<bool> DeletePartnerType(int partnerTypeId, CancellationToken ct)
    {
        try
        {

            // A type still assigned to any partner is kept and false is returned; false is also
            // returned on error, so the two cases cannot be told apart.
            bool use = await _sphereContext.CrmPartner.AnyAsync(x => x.OrgTypeId == partnerTypeId, ct);
            if (use)
                return false;

            // If no row has this Id nothing is removed, yet the method still returns true.
            _sphereContext.CrmPartnerType.RemoveRange(_sphereContext.CrmPartnerType.Where(x => x.Id == partnerTypeId));
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка удаления типа организации");
            return default;
        }
    }

    /// <summary>
    /// Возвращает список типов контрагентов
    /// </summary>
    /// <param name="ct">Токен отмены операции</param>.
    public async Task<IEnumerable<CrmPartnerType>> GetPartnerTypes(CancellationToken ct)
    {
        try
        {
            CrmPartnerType[] types = await _sphereContext.CrmPartnerType.AsNoTracking().ToArrayAsync(ct);
            return types;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения списка типов");
            return default;
        }
    }

    /* *******************************
     *                               *
     *  Сотрудники организаций (CRM) *
     *                               *
     * *******************************/

    /// <summary>
    /// Добавляет новый экземпляр класса контакта
    /// </summary>
    /// <param name="partnerUser">Экземпляр класса Особа</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<CrmPartnerUser> AddPartnerUser(CrmPartnerUser partnerUser, CancellationToken ct)
    {
        try
        {
            // Id and Uid are reset so the database generates both keys; Uid is presumed to have a
            // database default, since default(Guid) would otherwise be stored.
            partnerUser.Id = 0;
            partnerUser.Uid = default;
            _sphereContext.Add(partnerUser);
            await _sphereContext.SaveChangesAsync(ct);

            // Cache is updated after the save, so the cached object carries the generated Id and
            // Uid.
            await _cache.UpdatePartnerUser(partnerUser);

            return partnerUser;


        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления сотрудника контрагента {partnerUser.Displaytxt}");
            return default;
        }
    }


    /// <summary>
    /// Обновляет информацию о сотруднике контрагента CRM
    /// </summary>
    /// <param name="partnerUser">Экземпляр класса CrmPartnerUser</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<CrmPartnerUser> UpdatePartnerUser(CrmPartnerUser partnerUser, CancellationToken ct)
    {
        try
        {
            if (partnerUser.Id <= 0)
                return default;

            _sphereContext.CrmPartnerUser.Update(partnerUser);
            await _sphereContext.SaveChangesAsync(ct);

            await _cache.UpdatePartnerUser(partnerUser);

            return partnerUser;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при обновлении сотрудника контрагента {partnerUser.Displaytxt}");
            return default;
        }
    }


    /// <summary>
    /// Удаляет сотрудника
    /// </summary>
    /// <param name="partnerUserId">Ид сотрудника</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<bool> DeletePartnerUser(int partnerUserId, CancellationToken ct)
    {
        try
        {
            _sphereContext.CrmPartnerUser.RemoveRange(
                _sphereContext.CrmPartnerUser.Where(x => x.Id == partnerUserId));
            await _sphereContext.SaveChangesAsync(ct);

            return await _cache.DeletePartnerUser(partnerUserId);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления сотрудника контрагента {partnerUserId}");
            return default;
        }
    }

    /// <summary>
    /// Возвращает всех сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid"> Ид контрагента в CRM</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<IEnumerable<CrmPartnerUser>> GetPartnerUsersByPartner(Guid partnerUid, CancellationToken ct)
    {
        try
        {
            // A null cache result means "not cached"; an empty list is a valid cached answer and
            // skips the database.
            IEnumerable<CrmPartnerUser>? users = await _cache.GetPartnerUsersByPartner(partnerUid, ct);

            if (users is null)
            {
                users = await _sphereContext.CrmPartnerUser.AsNoTracking()
                    .Where(x => x.PartnerUid == partnerUid).ToArrayAsync(ct);


                // Each loaded user is pushed to the cache one by one; a partner with no staff adds
                // nothing here.
                foreach (CrmPartnerUser user in users)
                    await _cache.UpdatePartnerUser(user);


            }


            return users;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения сотрудников контрагента {partnerUid}");
            return default;
        }
    }


    /// <summary>
    /// Возвращате всех сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid">Ид контрагента</param>
    /// <param name="args">Параметры ленивой загрузки</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<IEnumerable<CrmPartnerUser>> GetPartnerUsersByPartnerLazy(Guid partnerUid, LazyLoadArgs args, CancellationToken ct)
    {
        try
        {
            // Paging and sorting from args run against the database each time; the cache is
            // neither read nor filled.
            IEnumerable<CrmPartnerUser>? users = await _sphereContext.CrmPartnerUser.AsNoTracking()
                .Where(x => x.PartnerUid == partnerUid).LazyLoadAsync(args, ct);

            return users;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения сотрудников контрагента {partnerUid}");
            return default;
        }
    }


    /// <summary>
    /// Возвращате количество сотрудников контрагента
    /// </summary>
    /// <param name="partnerUid">Ид контрагента</param>
    /// <param name="ct">Токен отмены операции</param>
    public async Task<int?> GetPartnerUsersCountByPartner(Guid partnerUid, CancellationToken ct)
    {
        try
        {
            // Counting from the cache avoids a query when the partner's staff are already cached;
            // otherwise the count comes straight from the database without filling the cache.
            IEnumerable<CrmPartnerUser>? users = await _cache.GetPartnerUsersByPartner(partnerUid, ct);

            if (users is not null)
            {
                return users.Count();
            }

            int count = await _sphereContext.CrmPartnerUser.AsNoTracking()
                .Where(x => x.PartnerUid == partnerUid).CountAsync(ct);

            return count;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения количества сотрудников контрагента {partnerUid}");
            return default;
        }
    }
}
