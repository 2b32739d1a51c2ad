/*
 * Searches and deletes ASPP data through the shared _sphereContext and _logger of the partial
 * AsppRepository class. The three Find methods follow one pattern: trim the search text, build a
 * no-tracking query filtered by a case-insensitive substring match, project selected columns into
 * new objects, optionally page by descending Id, and return an array or null on failure.
 * DeleteDocTechProcessAsync removes a document's process links and custom materials in one save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository
{
    /// <summary>
    /// Returns true only if at least one row was deleted; it returns false when no rows match or
    /// when any exception occurs.
    /// </summary>
    public async Task<bool> DeleteDocTechProcessAsync(int docId, int procId, CancellationToken ct = default)
    {
        try
        {
            this._sphereContext.AsppDocProcesses.RemoveRange(this._sphereContext.AsppDocProcesses.Where(x => x.DocId == docId && x.ProcessId == procId));
            // Both removals are staged before a single SaveChangesAsync, so the process links and
            // custom materials for the pair are committed together.
            this._sphereContext.AsppDocCustomMaterials.RemoveRange(this._sphereContext.AsppDocCustomMaterials.Where(x => x.DocId == docId && x.ProcessId == procId));
            return await this._sphereContext.SaveChangesAsync(ct) > 0;
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, $"Ошибка при удалении техпроцесса {procId} для документа {docId}");
            return false;
        }
    }

    public async Task<IEnumerable<AsppComponent>?> FindDetailsAsync(int? documentId, string searchPattern, int? limit = null, int? offset = null, CancellationToken ct = default)
    {
        // Trim runs outside the try block, so a null searchPattern throws instead of being logged
        // and returning null.
        searchPattern = searchPattern.Trim();

        try
        {
            // A null documentId skips the document filter. The pattern is wrapped in % on both
            // sides, so an empty pattern matches every non-null Code or Name.
            IQueryable<AsppComponent> queryable = this._sphereContext.AsppComponents.AsNoTracking()
                .Where(components => documentId == null || components.AsppDocComponents.Any(x => x.DocId == documentId.Value))
                .Where(components => EF.Functions.ILike(components.Code, string.Format("%{0}%", searchPattern)) || EF.Functions.ILike(components.Name, string.Format("%{0}%", searchPattern)))
                .Select(components => new AsppComponent
                {
                    Id = components.Id,
                    Code = components.Code,
                    Name = components.Name,
                    Unit = new AsppUnit
                    {
                        Id = components.Unit.Id,
                        Code = components.Unit.Code,
                        Name = components.Unit.Name,
                    },
                    UnitCount = null
                });

            // Ordering and paging apply only when limit is set, and offset on its own is ignored.
            // Example: limit 20 and offset 40 sort by Id descending, skip 40 and return rows 41 to
            // 60.
            queryable = limit.HasValue ? offset.HasValue ? queryable.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value) : queryable.OrderByDescending(x => x.Id).Take(limit.Value) : queryable;
            return await queryable.ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, $"Ошибка поиска деталей (\"{searchPattern}\")");
            return null;
        }
    }

    /// <summary>
    /// Unlike the other searches, orderId is required and only Number is matched; the results carry
    /// just Id and Number.
    /// </summary>
    public async Task<IEnumerable<AsppDocument>?> FindDocumentsAsync(int orderId, string searchPattern, int? limit = null, int? offset = null, CancellationToken ct = default)
    {
        searchPattern = searchPattern.Trim();

        try
        {
            IQueryable<AsppDocument> queryable = this._sphereContext.AsppDocs.AsNoTracking()
                .Where(document => document.OrderId == orderId && EF.Functions.ILike(document.Number, string.Format("%{0}%", searchPattern)))
                .Select(document => new AsppDocument
                {
                    Id = document.Id,
                    Number = document.Number
                });

            queryable = limit.HasValue ? offset.HasValue ? queryable.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value) : queryable.OrderByDescending(x => x.Id).Take(limit.Value) : queryable;
            return await queryable.ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            this._logger.LogError(exception, $"Ошибка поиска документов (\"{searchPattern}\")");
            return null;
        }
    }

    public async Task<IEnumerable<AsppMaterial>?> FindMaterialsAsync(int? processId, string searchPattern, int? limit = null, int? offset = null, CancellationToken ct = default)
    {
        searchPattern = searchPattern.Trim();

        try
        {
            // A null processId returns materials from any process; otherwise a material must link
            // to that process through AsppProcessMaterials.
            IQueryable<AsppMaterial> queryable = this._sphereContext.AsppMaterials.AsNoTracking()
                .Where(material => processId == null || material.AsppProcessMaterials.Any(x => x.ProcessId == processId.Value))
                .Where(material => EF.Functions.ILike(material.Code, string.Format("%{0}%", searchPattern)) || EF.Functions.ILike(material.Name, string.Format("%{0}%", searchPattern)))
                .Select(material => new AsppMaterial
                {
                    Id = material.Id,
                    Code = material.Code,
                    Name = material.Name,
                    RegulationDoc = material.RegulationDoc,
                    Unit = new AsppUnit
                    {
                        Id = material.Unit.Id,
                        Code = material.Unit.Code,
                        Name = material.Unit.Name,
                    },
                    UnitCount = null
                });

            // Paging follows the same rule as the other searches: without limit, no ordering is
            // applied and all matches are returned.
            queryable = limit.HasValue ? offset.HasValue ? queryable.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value) : queryable.OrderByDescending(x => x.Id).Take(limit.Value) : queryable;

            return await queryable.ToArrayAsync(ct);
        }
        catch (Exception exception)
        {
            // A null return signals a failed query, as distinct from an empty array when nothing
            // matches.
            this._logger.LogError(exception, $"Ошибка поиска материалов (\"{searchPattern}\")");
            return null;
        }
    }
}
