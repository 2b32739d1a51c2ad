/*
 * Runs read-only lookups against _sphereContext: the materials used by one component, and an order
 * looked up by number or by id. Each query uses AsNoTracking and projects into new objects, so
 * callers get detached copies holding only the selected fields. All three methods catch any
 * exception, log it and return null. Callers cannot tell a failed query from a missing order by
 * the result alone.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Logging;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    public partial class AsppRepository
    {
        /// <summary>
        /// Возвращает материалы для детали
        /// </summary>
        /// <param name="componentId">Id детали</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Возвращает материалы для детали</returns>
        public async Task<IEnumerable<AsppMaterial>?> GetComponentMaterials(int componentId, CancellationToken ct)
        {
            // A failure yields null, while a component with no linked materials yields an empty
            // array. Callers can tell these two cases apart.
            try
            {
                // Inner join of materials with their link rows on MaterialId, filtered to the
                // component. Each link row gives one result, so a material linked twice to the
                // same component appears twice. UnitCount is taken from the link row, not from the
                // material. Unit is rebuilt from its Id, Code and Name only.
                return await _sphereContext.AsppMaterials.AsNoTracking()
                                            .Join(
                                                _sphereContext.AsppComponentMaterials.AsNoTracking(),
                                                materials => materials.Id,
                                                componentMaterials => componentMaterials.MaterialId,
                                                (materials, componentMaterials) => new
                                                    { materials, componentMaterials})
                                            .Where(x => x.componentMaterials.ComponentId == componentId)
                                            .Select(x => new AsppMaterial()
                                            {
                                                Id = x.materials.Id,
                                                Code = x.materials.Code,
                                                Name = x.materials.Name,
                                                RegulationDoc = x.materials.RegulationDoc,
                                                Unit = new()
                                                {
                                                    Id = x.materials.Unit!.Id,
                                                    Code = x.materials.Unit.Code,
                                                    Name = x.materials.Unit.Name
                                                },
                                                UnitCount = x.componentMaterials.MaterialUnitCount
                                            })
                                            .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                // The component id is included so a logged failure can be traced to the request.
                _logger.LogError(ex, $"Ошибка получения материалов для детали {componentId}");
                return null;
            }
        }

        /// <summary>
        /// Возвращает заказ по номеру
        /// </summary>
        /// <param name="orderNumber">Номер заказа</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Возвращает заказ по номеру</returns>
        public async Task<AsppOrder?> GetOrderByNumber(string orderNumber, CancellationToken ct)
        {
            // Trimming happens before the try, so the trimmed value is used both in the query and
            // in the error log. For example, " AB-12 " is searched as "AB-12".
            orderNumber = orderNumber.Trim();

            try
            {
                // ILike compares case-insensitively, so "ab-12" matches a stored "AB-12". The
                // input is used as a LIKE pattern, so any % or _ in it acts as a wildcard. There
                // is no ordering, so when several numbers match, the database decides which row is
                // returned.
                return await _sphereContext.AsppOrders.AsNoTracking()
                                            .Where(x => EF.Functions.ILike(x.Number, orderNumber))
                                            .Select(x => new AsppOrder()
                                            {
                                                Id = x.Id,
                                                Number = x.Number
                                            })
                                            .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения заказа №{orderNumber}");
                // Null here also comes back when no order matches, so the same value covers both
                // cases.
                return null;
            }
        }

        /// <summary>
        /// Возвращает данных заказа по Id
        /// </summary>
        /// <param name="orderId">Id заказа</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Возвращает данные заказа</returns>
        public async Task<AsppOrder?> GetOrderById(int orderId, CancellationToken ct)
        {
            try
            {
                // Only Id and Number are filled in. Every other property of the returned order
                // keeps its default value.
                return await _sphereContext.AsppOrders.AsNoTracking()
                                            .Where(x => x.Id == orderId)
                                            .Select(x => new AsppOrder()
                                            {
                                                Id = x.Id,
                                                Number = x.Number,
                                            })
                                            .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения заказа {orderId}");
                // As with the number lookup, an unknown id and a query error both give null.
                return null;
            }
        }
    }
}
