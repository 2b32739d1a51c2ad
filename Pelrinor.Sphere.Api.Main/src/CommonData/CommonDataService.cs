/*
 * Reads dictionary categories with their dictionaries, application settings and object links, and
 * adds a link between two objects through the scoped database context. Reads use AsNoTracking, so
 * the returned entities are not tracked by the context and changing them has no effect on a later
 * save. Every method catches exceptions, logs them and returns null instead of throwing.
 * AddObjectLink also returns null, logging only at information level, when either end of the link
 * is missing.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.CommonData;

/// <summary>
/// Общие данные: справочники по категориям, настройки приложения и связи объектов.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class CommonDataService
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<CommonDataService> _logger;

    public CommonDataService(sphereContext sphereContext, ILogger<CommonDataService> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Категории справочников, у каждой - её справочники (AppDict.CatId = AppDictCat.CatId) по ShowOrder
    /// </summary>
    public async Task<IEnumerable<AppDictCat>> GetAllDictionaries(CancellationToken ct)
    {
        try
        {
            // The two tables are read in separate queries and joined in memory. An ILookup returns
            // an empty sequence for a key it lacks, so a category with no dictionaries gets an
            // empty array, not null.
            var categories = await _sphereContext.AppDictCat.AsNoTracking().OrderBy(x => x.Id).ToArrayAsync(ct);
            // The sort by ShowOrder, then Id, is applied before grouping, and ToLookup keeps the
            // source order within each group. For example, dictionaries with ShowOrder 2 and 1 in
            // the same category end up in its array as 1 then 2.
            var dictionaries = (await _sphereContext.AppDict.AsNoTracking().OrderBy(x => x.ShowOrder).ThenBy(x => x.Id).ToArrayAsync(ct))
                .ToLookup(x => x.CatId);
            foreach (var category in categories)
                category.Dictionaries = dictionaries[category.CatId].ToArray();
            return categories;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения справочников");
            return null;
        }
    }

    /// <summary>
    /// Все настройки приложения
    /// </summary>
    public async Task<IEnumerable<AppSettings>> GetAppSettings(CancellationToken ct)
    {
        try
        {
            return await _sphereContext.AppSettings.AsNoTracking().OrderBy(x => x.Id).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения настроек");
            return null;
        }
    }

    /// <summary>
    /// Связи, в которых объект стоит с любой стороны
    /// </summary>
    public async Task<IEnumerable<ObjLinkView>> GetObjectLinks(Guid objUid, CancellationToken ct)
    {
        try
        {
            // The result is ordered by Id, so the link order is stable between calls whichever
            // side the object is on.
            return await _sphereContext.ObjLinkView.AsNoTracking()
                .Where(x => x.UidS == objUid || x.UidD == objUid)
                .OrderBy(x => x.Id)
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения связей объекта {objUid}");
            return null;
        }
    }

    /// <summary>
    /// Связать два объекта; дата добавления - текущая, если не указана
    /// </summary>
    public async Task<ObjLinkView> AddObjectLink(ObjLinkView link, CancellationToken ct)
    {
        // ObjLink needs both ends: the conversion would store Guid.Empty for a missing one.
        if (link?.UidS == null || link.UidD == null)
        {
            _logger.LogInformation("Попытка добавления связи без указания объектов");
            return null;
        }

        try
        {
            // A missing DateAdd is filled with the server's local time, not UTC, and a date given
            // by the caller is kept.
            link.DateAdd ??= DateTime.Now;
            var objLink = (ObjLink)link;
            _sphereContext.ObjLink.Add(objLink);
            await _sphereContext.SaveChangesAsync(ct);
            // The generated Id is available on objLink only after the save. The new link is then
            // re-read through ObjLinkView so that it comes back in the view's shape, and it gives
            // null if the view does not show the row.
            return await _sphereContext.ObjLinkView.AsNoTracking().FirstOrDefaultAsync(x => x.Id == objLink.Id, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления связи объектов");
            return null;
        }
    }
}
