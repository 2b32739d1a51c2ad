using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Data.Aspp.Requests;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Responses;
using Pelrinor.Sphere.Api.DataProtection;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Models.Models;
using Pelrinor.Sphere.Api.Models.Requests;
using Pelrinor.Sphere.Api.Models.Responses;
using Pelrinor.Sphere.Api.Settings;
using Pelrinor.Sphere.Api.Utilites;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static Pelrinor.Sphere.Api.Main.Controller.AsppController;
using static Pelrinor.Sphere.Api.Main.Services.Aspp.Reports.ProjectScheduleAsppReport;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    public partial class AsppRepository
    {
        /// <summary>
        /// Returns one page of documents for the order as shaped by args. On any exception the
        /// error is logged and null is returned instead of an empty list, so callers must handle
        /// null.
        /// </summary>
        public async Task<IEnumerable<AsppDocument>> GetAsppDocumentsAsync(int orderId, Data.Extensions.LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                return await this._sphereContext.AsppDocs
                    .AsNoTracking()
                    .Where(document => document.OrderId == orderId)
                    .Select(document => new Data.Aspp.AsppDocument
                    {
                        Id = document.Id,
                        Number = document.Number,
                        DateCreate = document.DateCreate,
                        Order = new AsppOrder
                        {
                            Id = document.Order.Id,
                            Number = document.Order.Number
                        }
                    }).LazyLoadAsync(args, ct);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения списка документов");
                return null;
            }

        }

        /// <summary>
        /// Counts with the same filter and args as the list query, so the total matches the pages.
        /// Like the list, it returns null on failure rather than zero.
        /// </summary>
        public async Task<int?> GetAsppDocumentsCountAsync(int orderId, Data.Extensions.LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                return await this._sphereContext.AsppDocs
                    .AsNoTracking()
                    .Where(document => document.OrderId == orderId)
                    .Select(document => new AsppDocument
                    {
                        Id = document.Id,
                        Number = document.Number,
                        DateCreate = document.DateCreate
                    }).LazyGetCountAsync(args, ct);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "Ошибка получения кол-ва документов");
                return null;
            }
        }

        public async Task<IEnumerable<AsppMaterial>> GetAsppMaterialsAsync(int componentId, CancellationToken ct)
        {
            // Reads only the order reached through the component's spot. No entity is loaded, so
            // no tracking is needed.
            var sphereOrder = await _sphereContext.Components
                .AsNoTracking()
                .Where(o => o.Id == componentId)
                .Select(o => o.Spot.SphereOrder)
                .FirstOrDefaultAsync(ct);

            // Only relations whose specification content has a material are kept. If the component
            // is not found, sphereOrder is null, and the resulting ids decide which order-item
            // materials the next query picks up.
            var orderItemIds = await _sphereContext.SphereOrderToOrderItemRels.AsNoTracking()
                .Where(r => r.SphereOrder == sphereOrder)
                .Where(r => r.SpecificationContent != null)
                .Where(r => r.SpecificationContent.Material != null)
                .Select(r => r.Id)
                .ToArrayAsync(ct);

            // Materials come from two sources: those tied directly to the component, and those
            // tied to an order item of the component's order. A material with no order item can
            // match only by component id.
            return await _sphereContext.AsppMaterials
                .AsNoTracking()
                .Where(m => m.AsppComponentId == componentId || m.OrderItemId.HasValue && orderItemIds.Contains(m.OrderItemId.Value))
                .Select(m => new AsppMaterial
                {
                    Id = m.Id,
                    Name = m.Name,
                    Unit = m.Unit,
                    CountDoc = m.AsppSupplyContentMaterials.Count,
                    CountDelivered = m.AsppSupplyContentMaterials
                                          .Sum(cm => cm.AsppDocDeliveryMaterialContents
                                          .Count(
                                            dmc => dmc.AsppDocDelivery.AsppDocDeliverySignes
                                                      .Count(
                                                        dds => dds.AsppSignatories.IsDelivery == true) == 2)),
                    CountDeliveredMounted = _sphereContext.AsppDocsOperations
                                                          .Where(dop => dop.Operation.ComponentId == m.AsppComponentId)
                                                          .Where(dop => dop.AsppDocMaterials.Any(dm => dm.MaterialId == m.Id &&
                                                                                                       dm.AsppSupplyContentMaterial.AsppDocDeliveryMaterialContents.Count(dmc => dmc.AsppDocDelivery.AsppDocDeliverySignes.Count(dds => dds.AsppSignatories.IsDelivery == true) == 2) > 0))
                                                          .Count(),
                    CountMount = _sphereContext.AsppDocsOperations
                                               .Where(dop => dop.Operation.ComponentId == m.AsppComponentId)
                                               .Where(dop => dop.AsppDocMaterials.Any(dm => dm.MaterialId == m.Id))
                                               .Count(),
                    OrderItemId = m.OrderItemId
                })
                .ToArrayAsync(ct);
        }

    }
}
