/*
 * Reads and writes ОКПД code records (ManOkpd) and their nomenclature tags (ManOkpdTag), which
 * belong to a code through CodeId, all through one injected sphereContext. Queries run with
 * AsNoTracking, and writes commit at once with SaveChangesAsync. Each method catches exceptions
 * from its database work, logs them, and returns null, or false for deletes, instead of throwing.
 * Null also means "not found" or "rejected" in several methods, so callers cannot tell those cases
 * from a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Manufacturing.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class ManufacturingRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<ManufacturingRepository> _logger;

        public ManufacturingRepository(sphereContext sphereContext, ILogger<ManufacturingRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        #region ОКПД

        public async Task<IEnumerable<ManOkpd>> FindActiveOkpd(string searchPattern, CancellationToken ct)
        {
            try
            {
                // Ranks active codes by PostgreSQL trigram similarity against both name and code.
                // A row passes if either score exceeds 0.1, is ordered by name score and then by
                // code score, and only the top 20 are kept. For example, a row scoring 0.05 on
                // name and 0.3 on code still passes, but it ranks below a row scoring 0.2 on name
                // whatever that row's code score is. The projection to an anonymous type lets the
                // ordering use the computed scores before mapping back to the entity.
                var result = await _sphereContext.ManOkpd
                    .AsNoTracking()
                    .Where(x => x.IsSelect == true 
                                && (EF.Functions.TrigramsSimilarity(x.Name, searchPattern) > 0.1f 
                                    || EF.Functions.TrigramsSimilarity(x.Code, searchPattern) > 0.1f)
                    )
                    .Select(x => new
                    {
                        mo = x,
                        nameSimilar = EF.Functions.TrigramsSimilarity(x.Name, searchPattern),
                        codeSimilar = EF.Functions.TrigramsSimilarity(x.Code, searchPattern)
                    })
                    .OrderByDescending(x => x.nameSimilar)
                    .ThenByDescending(x => x.codeSimilar)
                    .Take(20).Select(x => x.mo)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка поиска активных ОКПД по  запросу: {searchPattern}");
                // Null here marks a failure, which callers can tell apart from an empty array when
                // nothing matches.
                return null;
            }
        }

        public async Task<IEnumerable<ManOkpd>> GetAllOkpd(bool onlyActive, CancellationToken ct)
        {
            try
            {
                // When onlyActive is false, the first clause admits every row. When it is true,
                // only rows with IsSelect == true remain.
                var result = await _sphereContext.ManOkpd
                    .AsNoTracking()
                    .Where(x => onlyActive == false || x.IsSelect == onlyActive)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка ОКПД");
                return null;
            }
        }
        
        public Task<IEnumerable<ManOkpd>> GetAllOkpdLazy(bool onlyActive, LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // Applies the same filter as GetAllOkpd and hands the query to the LazyLoad
                // extension with args. The result is wrapped in a completed task rather than
                // awaited.
                return Task.FromResult<IEnumerable<ManOkpd>>(
                    _sphereContext.ManOkpd
                        .AsNoTracking()
                        .Where(x => onlyActive == false || x.IsSelect == onlyActive)
                        .LazyLoad<ManOkpd>(args));
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка ОКПД");
                return Task.FromResult<IEnumerable<ManOkpd>>(null);
            }
        }
        
        public async Task<ManOkpd> GetOkpdByUid(Guid okpdUid, CancellationToken ct)
        {
            try
            {
                // A Uid with no matching row yields null, which is the same value returned on
                // failure.
                var result = await _sphereContext.ManOkpd
                    .AsNoTracking()
                    .Where(manOkpd => manOkpd.Uid == okpdUid)
                    .FirstOrDefaultAsync(ct);
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка поиска активных ОКПД запросу: {okpdUid}");
                return null;
            }
        }

        public async Task<ManOkpd> AddOkpd(ManOkpd manOkpd, CancellationToken ct)
        {
            try
            {
                // Resetting Id discards any caller-supplied key so that EF Core adds the entity as
                // new. After SaveChangesAsync, the same instance carries the key the store
                // assigned, which is why it is returned.
                manOkpd.Id = 0;
                _sphereContext.ManOkpd.Add(manOkpd);
                await _sphereContext.SaveChangesAsync(ct);
                return manOkpd;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления ОКПД {manOkpd.Name}");
                return null;
            }
        }

        public async Task<ManOkpd> UpdateOkpd(ManOkpd manOkpd, CancellationToken ct)
        {
            // A non-positive Id means the entity was never saved, so the method returns null
            // without touching the database. Update marks every property modified, so every column
            // is overwritten with the caller's values.
            if (manOkpd.Id <= 0) return null;
            try
            {
                _sphereContext.ManOkpd.Update(manOkpd);
                await _sphereContext.SaveChangesAsync(ct);
                return manOkpd;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления ОКПД {manOkpd.Name}");
                return null;
            }
        }

        public async Task<bool> DeleteOkpd(int okpdId, CancellationToken ct)
        {
            try
            {
                // The lookup is untracked, so Remove attaches that instance and marks it deleted.
                // The method returns true whether or not a row existed, so true means the row is
                // absent afterwards.
                var dbOkpd = await _sphereContext.ManOkpd
                    .AsNoTracking()
                    .Where(x => x.Id == okpdId)
                    .FirstOrDefaultAsync(ct);

                if (dbOkpd != null)
                {
                    _sphereContext.ManOkpd.Remove(dbOkpd);
                    await _sphereContext.SaveChangesAsync(ct);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления ОКПД {okpdId}");
                return false;
            }
        }

        #endregion
        
        #region Номенклатура

        public async Task<IEnumerable<ManOkpdTag>> GetOkpdTags(int okpdId, CancellationToken ct)
        {
            try
            {
                // Returns the tags whose CodeId matches the given code id, or an empty array when
                // there are none.
                var result = await _sphereContext.ManOkpdTag
                    .AsNoTracking()
                    .Where(x => x.CodeId == okpdId)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения номенклатуры для ОКПД {okpdId}");
                return null;
            }
        }

        public async Task<ManOkpdTag> AddOkpdTag(ManOkpdTag manOkpdTag, CancellationToken ct)
        {
            // This reset runs outside the try block, for the same reason as in AddOkpd.
            manOkpdTag.Id = 0;
            try
            {
                // Rejects a duplicate within one code. A second tag with the same CodeId and Name
                // returns null without saving, just as a failure would.
                if (await _sphereContext.ManOkpdTag.AsNoTracking()
                    .AnyAsync(x => x.CodeId == manOkpdTag.CodeId && x.Name == manOkpdTag.Name, ct)) return null;
                _sphereContext.ManOkpdTag.Add(manOkpdTag);
                await _sphereContext.SaveChangesAsync(ct);

                return manOkpdTag;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления номенклатуры {manOkpdTag.Name}");
                return null;
            }
        }

        public async Task<ManOkpdTag> UpdateOkpdTag(ManOkpdTag manOkpdTag, CancellationToken ct)
        {
            // Applies the same guard and whole-entity overwrite as UpdateOkpd.
            if (manOkpdTag.Id <= 0) return null;
            try
            {
                _sphereContext.ManOkpdTag.Update(manOkpdTag);
                await _sphereContext.SaveChangesAsync(ct);
                return manOkpdTag;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка обновления номенклатуры {manOkpdTag.Name}");
                return null;
            }
        }

        public async Task<bool> DeleteOkpdTag(int tagId, CancellationToken ct)
        {
            try
            {
                // Follows the same untracked-lookup-then-Remove pattern as DeleteOkpd, and also
                // returns true when no tag had that id.
                var dbOkpdTag = await _sphereContext.ManOkpdTag
                    .AsNoTracking()
                    .Where(x => x.Id == tagId)
                    .FirstOrDefaultAsync(ct);

                if (dbOkpdTag != null)
                {
                    _sphereContext.ManOkpdTag.Remove(dbOkpdTag);
                    await _sphereContext.SaveChangesAsync(ct);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления номенклатуры {tagId}");
                return false;
            }
        }

        #endregion
    }
}
