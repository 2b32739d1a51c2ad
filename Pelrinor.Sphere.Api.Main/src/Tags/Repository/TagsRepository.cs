/*
 * Reads and writes tags with EF Core: tag definitions (AppListTag) owned by org units, and links
 * between tags and objects (AppObjectTag). Reads use AsNoTracking and project into new AppListTag
 * or AppObjectTag instances, taking OwnerName from a join with OrgUnit or tag data from
 * AppObjectListTagView. Each write calls SaveChangesAsync itself, so every method commits its own
 * change. Every method catches all exceptions, cancellation included, logs them and returns null
 * or false, so callers must treat those values as failure.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Tags.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class TagsRepository
    {
        /// <summary>
        /// One context serves every method, so entities tracked by one write stay tracked for later
        /// calls on the same instance.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ILogger<TagsRepository> _logger;

        public TagsRepository(
            sphereContext sphereContext,
            ILogger<TagsRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        public async Task<IEnumerable<AppListTag>> GetTagsForOwner(Guid ownerUid, CancellationToken ct)
        {
            try
            {
                // The inner join drops tags whose OwnerUid has no matching OrgUnit row. No
                // matching tags gives an empty array; null comes only from the catch block.
                var result = await _sphereContext.AppListTag
                    .AsNoTracking()
                    .Join(_sphereContext.OrgUnit.AsNoTracking(),
                        tags => tags.OwnerUid, orgUnit => orgUnit.Uid,
                        (tags, orgUnit) => new { tags, orgUnit })
                    .Where(x => x.tags.OwnerUid == ownerUid)
                    .Select(x => new AppListTag()
                    {
                        Id = x.tags.Id,
                        Uid = x.tags.Uid,
                        Name = x.tags.Name,
                        OwnerUid = x.tags.OwnerUid,
                        OwnerName = x.orgUnit.Name,
                        ShowOrder = x.tags.ShowOrder
                    })
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка поиска тэгов для владельца {ownerUid}");
                return null;
            }
        }

        public async Task<IEnumerable<AppListTag>> GetTagsForUser(Guid userUid, CancellationToken ct)
        {
            try
            {
                // If the user belongs to no org unit, orgList stays empty, the Contains filter
                // below matches nothing, and the result is an empty array.
                Guid[] orgList = { };

                {
                    // These are the org units the user is linked to directly through OrgUnitUser
                    // rows.
                    List<OrgUnit> list = (await _sphereContext.OrgUnit
                        .AsNoTracking()
                        .Join(_sphereContext.OrgUnitUser.AsNoTracking(),
                            orgUnit => orgUnit.Uid, orgUnitUser => orgUnitUser.UnitUid,
                            (orgUnit, orgUnitUser) => new { orgUnit, orgUnitUser })
                        .Where(x => x.orgUnitUser.UserUid == userUid)
                        .Select(x => x.orgUnit)
                        .ToListAsync(ct))!;

                    List<OrgUnit> parentList = new List<OrgUnit>();

                    OrgUnit? _org = null;

                    foreach (OrgUnit? x in list)
                    {
                        _org = x;

                        // Climbs the CatUid parent chain one query per level, stopping at a null
                        // or empty parent, a unit that points to itself, or a parent row that is
                        // not found. Example: the user is in A, A.CatUid = B, B.CatUid = C,
                        // C.CatUid = null; parentList gains B and C.
                        while (_org != null && _org.CatUid != null && _org.CatUid != Guid.Empty && _org.CatUid != _org.Uid)
                        {
                            _org = await _sphereContext.OrgUnit
                                .AsNoTracking()
                                .Where(x => x.Uid == _org.CatUid)
                                .FirstOrDefaultAsync(ct);

                            if (_org != null)
                                parentList.Add(_org);
                        }
                    }

                    // Ancestors are appended only after the loop, so the loop never walks units
                    // that were added during the climb.
                    list.AddRange(parentList);

                    // Two member units with a common ancestor each add it to parentList, so
                    // Distinct keeps one copy of each Uid; in the example orgList is {A, B, C}.
                    orgList = list.Select(x => x.Uid).Distinct().ToArray();
                }

                var result = await _sphereContext.AppListTag
                    .AsNoTracking()
                    .Join(_sphereContext.OrgUnit.AsNoTracking(),
                        tags => tags.OwnerUid, orgUnit => orgUnit.Uid,
                        (tags, orgUnit) => new { tags, orgUnit })
                    .Where(x => x.tags.OwnerUid != null && orgList.Contains(x.tags.OwnerUid.Value))
                    .Select(x => new AppListTag()
                    {
                        Id = x.tags.Id,
                        Uid = x.tags.Uid, 
                        Name = x.tags.Name,
                        OwnerUid = x.tags.OwnerUid,
                        OwnerName = x.orgUnit.Name,
                        ShowOrder = x.tags.ShowOrder
                    })
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка доступных тэгов для пользователя {userUid}");
                return null;
            }
        }

        public async Task<IEnumerable<AppObjectTag>> GetTagObjectsForObject(Guid objUid, CancellationToken ct)
        {
            try
            {
                // A null view Id becomes 0; the other fields are copied as the view holds them.
                var result = await _sphereContext.AppObjectListTagView
                    .AsNoTracking()
                    .Where(x => x.ObjUid == objUid)
                    .Select(x => new AppObjectTag()
                    {
                        Id = x.Id.GetValueOrDefault(),
                        DateAdd = x.DateAdd,
                        ObjUid = x.ObjUid,
                        TagName = x.TagName,
                        TagUid = x.TagUid,
                        UserAddUid = x.UserAddUid,
                        UserAddTxt = x.UserAddTxt,
                    })
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка связей для объекта {objUid}");
                return null;
            }
        }

        public async Task<AppListTag?> AddTag(AppListTag tag, CancellationToken ct)
        {
            try
            {
                // Add followed by SaveChangesAsync inserts the tag, and the same instance is
                // returned with OwnerName filled in.
                _sphereContext.AppListTag.Add(tag);

                await _sphereContext.SaveChangesAsync(ct);

                {
                    var _org = tag;

                    // A null OwnerUid is looked up as Guid.Empty. OwnerName is null when no unit
                    // matches. If this lookup throws, the method returns null even though the tag
                    // has already been saved.
                    _org.OwnerName = await _sphereContext.OrgUnit.AsNoTracking()
                        .Where(x => x.Uid == tag.OwnerUid.GetValueOrDefault()).Select(x => x.Name).FirstOrDefaultAsync();
                }

                return tag;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка добавления тэга {tag.Name}");
                return null;
            }
        }

        public async Task<bool> AddTagToObject(Guid tagUid, Guid objUid, Guid userAddUid, CancellationToken ct)
        {
            try
            {
                // An existing link for the same tag and object skips the insert and still returns
                // true, so repeated calls leave one link.
                var exists = await _sphereContext.AppObjectTag.AsNoTracking()
                    .Where(x => x.TagUid == tagUid && x.ObjUid == objUid)
                    .AnyAsync(ct);

                if (!exists)
                {
                    var tagObject = _sphereContext.AppObjectTag;

                    var item = new AppObjectTag()
                    {
                        TagUid = tagUid,
                        ObjUid = objUid,
                        UserAddUid = userAddUid,
                    };

                    // The user's display text is stored with the link; it stays null when no
                    // SecUser has that Uid.
                    item.UserAddTxt = await _sphereContext.SecUser.AsNoTracking()
                        .Where(x => x.Uid == userAddUid).Select(x => x.Displaytxt).FirstOrDefaultAsync(ct);

                    // DateTime.Now records the server's local time, not UTC.
                    item.DateAdd = DateTime.Now;

                    tagObject.Add(item);

                    await _sphereContext.SaveChangesAsync(ct);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка добавления тэга для объекта (тэг - {tagUid}, объект - {objUid})");
                return false;
            }
        }

        public async Task<bool> UpdateTag(AppListTag tag, CancellationToken ct)
        {
            try
            {
                // Update marks every property as modified, so all columns are written from the
                // passed object, including fields the caller left at their defaults.
                _sphereContext.AppListTag.Update(tag);
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка обновления тэга {tag.Name}");
                return false;
            }
        }

        public async Task<bool> RemoveTag(Guid tagUid, CancellationToken ct)
        {
            try
            {
                // The row is read without tracking; Remove then attaches it and marks it deleted.
                // A tag that is not found still yields true.
                var item = await _sphereContext.AppListTag.AsNoTracking()
                    .Where(x => x.Uid == tagUid)
                    .FirstOrDefaultAsync(ct);

                if (item != null)
                {
                    _sphereContext.AppListTag.Remove(item);
                    await _sphereContext.SaveChangesAsync(ct);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка удаления тэга {tagUid}");
                return false;
            }
        }

        public async Task<bool> RemoveTagFromObject(Guid tagUid, Guid objUid, CancellationToken ct)
        {
            try
            {
                // Only the first matching link is removed, and a missing link still yields true.
                var item = await _sphereContext.AppObjectTag.AsNoTracking()
                    .Where(x => x.TagUid == tagUid && x.ObjUid == objUid)
                    .FirstOrDefaultAsync(ct);

                if (item != null)
                {
                    _sphereContext.AppObjectTag.Remove(item);
                    await _sphereContext.SaveChangesAsync(ct);
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка удаления связки объект-тэг ({objUid} - {tagUid})");
                return false;
            }
        }

        public async Task<IEnumerable<AppListTag>> GetTagsForObject(Guid objUid, CancellationToken ct)
        {
            try
            {
                // Only Id, Uid and Name are filled from the view; OwnerUid, OwnerName and
                // ShowOrder keep their defaults, and a null TagId or TagUid becomes 0 or
                // Guid.Empty.
                var result = await _sphereContext.AppObjectListTagView
                    .AsNoTracking()
                    .Where(x => x.ObjUid == objUid)
                    .Select(x => new AppListTag()
                    {
                        Id = x.TagId.GetValueOrDefault(),
                        Uid = x.TagUid.GetValueOrDefault(), Name = x.TagName,
                    })
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка тэгов для объекта {objUid}");
                return null;
            }
        }

    }

}
