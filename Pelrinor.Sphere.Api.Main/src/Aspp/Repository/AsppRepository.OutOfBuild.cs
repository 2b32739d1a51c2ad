// Kept out of the build (README, "Left out of the build"): members of AsppRepository that read what
// sphereContext and the schema do not hold. GetAsppMaterialsAsync (of AsppRepository.Documents.cs) counts a
// component's materials through its spot's order, supplies, deliveries with their signatories and
// mounting operations; FillProcessesData (of AsppRepository.cs) reads the work centre, profession
// and shop of a process. A component's materials are given by GetComponentMaterials.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    public partial class AsppRepository
    {
        /// <summary>
        /// Returns the materials tied to the component, either directly through AsppComponentId or
        /// through an order item of its spot's order. Each material comes with counts of supply
        /// entries, signed deliveries and mounting operations, all computed in one database query.
        /// </summary>
        public async Task<IEnumerable<AsppMaterial>> GetAsppMaterialsAsync(int componentId, CancellationToken ct)
        {
            // Takes the order of the component's spot, or null when no component has this Id.
            var sphereOrder = await _sphereContext.Components
                .AsNoTracking()
                .Where(o => o.Id == componentId)
                .Select(o => o.Spot.SphereOrder)
                .FirstOrDefaultAsync(ct);

            // Keeps the ids of the order's item links whose specification content names a
            // material.
            var orderItemIds = await _sphereContext.SphereOrderToOrderItemRels.AsNoTracking()
                .Where(r => r.SphereOrder == sphereOrder)
                .Where(r => r.SpecificationContent != null)
                .Where(r => r.SpecificationContent.Material != null)
                .Select(r => r.Id)
                .ToArrayAsync(ct);

            // CountDoc counts supply entries. CountDelivered counts delivery contents whose
            // delivery has exactly two signatures by delivery signatories. For example, two supply
            // entries, one with a delivery signed twice and one with a delivery signed once, give
            // CountDoc 2 and CountDelivered 1. CountMount counts the material's operation
            // documents on its AsppComponentId's operations. CountDeliveredMounted counts only
            // those whose supply entry has such a fully signed delivery.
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

        #region Data Fill

        public async Task<bool> FillProcessesData(IEnumerable<AsppTechProcess> processes)
        {
            // Keeps the processes that lack at least one of WorkCenter, Profession or Shop.
            var processesWithMissedData = processes
                .Where(proc => proc.WorkCenter == null || proc.Profession == null || proc.Shop == null);
            // DistinctBy on process Id yields one entry per process, even when the same process
            // appears more than once.
            var missedWorkCenterIds = processesWithMissedData.DistinctBy(proc => proc.Id)
                .Select(proc => proc.WorkCenter.Id);
            var missedProfIds = processesWithMissedData.DistinctBy(proc => proc.Id)
                .Select(proc => proc.Profession.Id);
            var missedShopIds = processesWithMissedData.DistinctBy(proc => proc.Id)
                .Select(proc => proc.Shop.Id);

            return true;
        }

        #endregion
    }
}
