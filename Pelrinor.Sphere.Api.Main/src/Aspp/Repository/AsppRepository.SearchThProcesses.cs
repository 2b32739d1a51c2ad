/*
 * Searches tech processes whose code or name contains a text pattern, optionally only those linked
 * to a given document, and returns them as lightweight DTOs with their unit. The filters,
 * projection and optional paging are composed into one query that runs in a single database round
 * trip. Any failure is logged and reported as null instead of an exception.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

// ReSharper disable InconsistentlySynchronizedField
// ReSharper disable StaticMemberInGenericType

#nullable enable
#pragma warning disable CS1572, CS1573, CS1591

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository {
    public partial class AsppRepository {
        public async Task<IEnumerable<AsppTechProcess>?> SearchThProcesses(
            int? documentId,
            string? searchPattern,
            int? limit = null,
            int? offset = null,
            CancellationToken ct = default
        ) {
            // A null or whitespace-only pattern becomes empty, giving "%%", which ILIKE matches
            // for any non-null Code or Name, so only the document filter then narrows the results.
            searchPattern = searchPattern?.Trim() ?? string.Empty;

            try {
                var items = _sphereContext.AsppProcesses
                    .AsNoTracking()
                    .Where(
                        processes =>
                            documentId == null ||
                            processes.AsppDocProcesses.Any(x => x.DocId == documentId.Value)
                    )
                    .Where(
                        processes =>
                            EF.Functions.ILike(processes.Code, $"%{searchPattern}%") ||
                            EF.Functions.ILike(processes.Name, $"%{searchPattern}%")
                    )
                    .Select(
                        processes => new AsppTechProcess {
                            Id         = processes.Id,
                            Code       = processes.Code,
                            Name       = processes.Name,
                            Customizable = processes.Customizable,
                            Unit = new AsppUnit {
                                Id   = processes.Unit.Id,
                                Code = processes.Unit.Code,
                                Name = processes.Unit.Name
                            },
                            UnitCount = null
                        }
                    );

                // Ordering and paging apply only when a limit is given; an offset without a limit
                // is ignored. For example, limit 10 and offset 20 return the 21st to 30th rows by
                // descending Id.
                if (limit != null) {
                    items = offset == null
                        ? items.OrderByDescending(x => x.Id).Take(limit.Value)
                        : items.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value);
                }

                // The query runs here, so database errors and cancellation via ct surface inside
                // the try block.
                var result = await items.ToArrayAsync(ct);
                
                return result;
            }
            catch (Exception ex) {
                _logger.LogError(ex, $"Ошибка поиска техпроцессов (\"{searchPattern}\")");
                // Null signals failure, distinct from an empty array meaning no matches.
                return null;
            }
        }
    }
}
