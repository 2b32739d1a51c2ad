/*
 * Runs three case-insensitive substring searches: materials (optionally within one process),
 * orders by number, and tech processes (optionally within one document). Each method trims the
 * pattern, builds an untracked query that projects only the needed columns into new objects, pages
 * it by descending Id when a limit is given, and runs it with ToArrayAsync. Any exception,
 * cancellation included, is logged and turned into a null result, so callers must tell null
 * (failure) apart from an empty sequence (no matches). The methods share only the context and
 * logger fields and need no call order.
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

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    /// <summary>
    /// Репозиторий данных для ПЭО
    /// </summary>
    public partial class AsppRepository
    {
        /// <summary>
        /// Поиск материалов
        /// </summary>
        /// <param name="processId">Фильтр по технологическому процессу</param>
        /// <param name="searchPattern">Строка поиска</param>
        /// <param name="limit">Кол-во записей на странице</param>
        /// <param name="offset">Смещение от начала</param>
        /// <param name="ct">Токен отмены задачи</param>
        public async Task<IEnumerable<AsppMaterial>?> SearchMaterialAsync(int? processId, string searchPattern, int? limit, int? offset, CancellationToken ct)
        {
            // Everything, including the Trim on a null pattern, sits inside the try, so no
            // exception leaves this method.
            try
            {
                // After trimming, an empty or all-blank pattern becomes the filter "%%", which
                // matches every row whose Code or Name is not null.
                searchPattern = searchPattern.Trim();
                
                // ILike is a case-insensitive LIKE, so a pattern "ab" matches codes such as
                // "XAB1". Any % or _ in the pattern acts as a LIKE wildcard. A processId keeps
                // only materials linked to that process through AsppProcessMaterials.
                var materials = _sphereContext.AsppMaterials.AsNoTracking()
                    .Where(materials => (processId == null || materials.AsppProcessMaterials.Any(x => x.ProcessId == processId.Value)) &&
                                        (EF.Functions.ILike(materials.Code, $"%{searchPattern}%") ||
                                        EF.Functions.ILike(materials.Name, $"%{searchPattern}%")))
                    .Select(materials => new AsppMaterial {
                        Id = materials.Id,
                        Code = materials.Code,
                        Name = materials.Name,
                        RegulationDoc = materials.RegulationDoc,
                        Unit = new AsppUnit
                        {
                            Id = materials.Unit.Id,
                            Code = materials.Unit.Code,
                            Name = materials.Unit.Name
                        },
                        UnitCount = null
                    });
                
                // Ordering is applied only together with a limit, and without a limit the offset
                // is ignored and row order is left to the database. Example: limit 20 and offset
                // 40 sort by Id descending, skip 40 rows and return the next 20.
                materials = limit.HasValue switch
                {
                    false => materials,
                    true => offset.HasValue switch
                    {
                        false => materials.OrderByDescending(x => x.Id).Take(limit.Value),
                        true => materials.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value)
                    },
                };

                // The query runs here, and the array holds plain projected objects that the
                // context does not track.
                return await materials.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                // An OperationCanceledException from ct is caught here as well, so cancellation
                // also ends in a logged error.
                _logger.LogError(e,$"Ошибка поиска материалов (\"{searchPattern}\")");
                // Null signals failure, as distinct from an empty array, which means no match.
                return null;
            }
        }
        
        /// <summary>
        /// Поиск заказов
        /// </summary>
        /// <param name="searchPattern">Строка поиска</param>
        /// <param name="limit">Кол-во записей на странице</param>
        /// <param name="offset">Смещение от начала</param>
        /// <param name="ct">Токен отмены задачи</param>
        public async Task<IEnumerable<AsppOrder>?> SearchOrderAsync(string searchPattern, int? limit, int? offset, CancellationToken ct)
        {
            // As in the material search, all failures end in the catch branch below.
            try
            {
                // Only the order number is searched, so a blank pattern after trimming returns
                // every order with a non-null number.
                searchPattern = searchPattern.Trim();
                
                // Only Id and Number are loaded into each returned order.
                var materials = _sphereContext.AsppOrders.AsNoTracking()
                    .Where(order => EF.Functions.ILike(order.Number, $"%{searchPattern}%"))
                    .Select(order => new AsppOrder
                    {
                        Id = order.Id,
                        Number = order.Number
                    });
                
                // Paging follows the same rule as the material search: no limit means no ordering
                // and no offset.
                materials = limit.HasValue switch
                {
                    false => materials,
                    true => offset.HasValue switch
                    {
                        false => materials.OrderByDescending(x => x.Id).Take(limit.Value),
                        true => materials.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value)
                    },
                };

                // The query is executed only at this call.
                return await materials.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                // The pattern may be null in the message if Trim was what failed.
                _logger.LogError(e,$"Ошибка поиска заказов (\"{searchPattern}\")");
                // Callers get null for any failure, including cancellation.
                return null;
            }
        }
        
        /// <summary>
        /// Поиск технологического процесса
        /// </summary>
        /// <param name="documentId">Фильтр по id технологического документа</param>
        /// <param name="searchPattern">Строка поиска</param>
        /// <param name="limit">Кол-во записей на странице</param>
        /// <param name="offset">Смещение от начала</param>
        /// <param name="ct">Токен отмены задачи</param>
        public async Task<IEnumerable<AsppTechProcess>?> SearchTechProcessAsync(int? documentId, string searchPattern, int? limit, int? offset, CancellationToken ct)
        {
            // Failures, including a null pattern or cancellation, are caught below and give null.
            try
            {
                // A blank pattern matches every process with a non-null Code or Name.
                searchPattern = searchPattern.Trim();
                
                // Results carry only Id, Code and Name. A documentId narrows the results to the
                // processes of that document, as in the material search.
                var techProcesses = _sphereContext.AsppProcesses.AsNoTracking()
                    .Where(process => 
                        (documentId == null || process.AsppDocProcesses.Any(x => x.DocId == documentId.Value)) &&
                        (EF.Functions.ILike(process.Code, $"%{searchPattern}%") ||
                        EF.Functions.ILike(process.Name, $"%{searchPattern}%")))
                    .Select(process => new AsppTechProcess
                    {
                        Id = process.Id,
                        Code = process.Code,
                        Name = process.Name
                    });
                
                // With limit 10 and no offset, this returns the ten processes with the highest Id;
                // without a limit the offset has no effect.
                techProcesses = limit.HasValue switch
                {
                    false => techProcesses,
                    true => offset.HasValue switch
                    {
                        false => techProcesses.OrderByDescending(x => x.Id).Take(limit.Value),
                        true => techProcesses.OrderByDescending(x => x.Id).Skip(offset.Value).Take(limit.Value)
                    },
                };

                // The query runs here, and the array holds projected objects that the context does
                // not track.
                return await techProcesses.ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e,$"Ошибка поиска материалов (\"{searchPattern}\")");
                // As in the other searches, null means the search failed, not that nothing
                // matched.
                return null;
            }
        }
    }
}
