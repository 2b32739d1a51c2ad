using System;
using System.Collections.Generic;
using System.Linq;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Data.Aspp.Reports
{
    /// <summary>
    /// Данные отчетов по заказу и по материалу.
    /// A document needs of a material: each of its components the material count of the component
    /// times the component's work volume in the document, and each of its processes the material
    /// count of the process times the process's work volume; a customizable process takes the
    /// materials the document stored for it instead of its own. Documents count in a period by
    /// their creation date, both ends included; an open end leaves that side unbounded.
    /// </summary>
    public static class AsppReportQueries
    {
        /// <summary>
        /// The order with its documents of the period and all that they need.
        /// </summary>
        public static IQueryable<AsppOrders> AsppFnOrderReport(this sphereContext context, int orderId,
            DateTimeOffset? start, DateTimeOffset? end)
        {
            DateTime? from = start?.Date, to = end?.Date.AddDays(1);

            return context.AsppOrders.AsNoTracking().AsSplitQuery()
                .Where(order => order.Id == orderId)
                .Include(order => order.AsppDocs.Where(doc => (from == null || doc.DateCreate >= from) && (to == null || doc.DateCreate < to)))
                .ThenInclude(doc => doc.AsppDocComponents).ThenInclude(docComp => docComp.Component)
                .ThenInclude(comp => comp.AsppComponentMaterials).ThenInclude(compMat => compMat.Material).ThenInclude(mat => mat.Unit)
                .Include(order => order.AsppDocs).ThenInclude(doc => doc.AsppDocProcesses).ThenInclude(docProc => docProc.Process)
                .ThenInclude(proc => proc.AsppProcessMaterials).ThenInclude(procMat => procMat.Material).ThenInclude(mat => mat.Unit)
                .Include(order => order.AsppDocs).ThenInclude(doc => doc.AsppDocCustomMaterials)
                .ThenInclude(custom => custom.Material).ThenInclude(mat => mat.Unit);
        }

        /// <summary>
        /// The material with its unit and every use of it in documents of the period, with the
        /// documents' orders.
        /// </summary>
        public static IQueryable<AsppMaterials> AsppFnMaterialReport(this sphereContext context, int materialId,
            DateTimeOffset? start, DateTimeOffset? end)
        {
            DateTime? from = start?.Date, to = end?.Date.AddDays(1);

            return context.AsppMaterials.AsNoTracking().AsSplitQuery()
                .Where(material => material.Id == materialId)
                .Include(material => material.Unit)
                .Include(material => material.AsppComponentMaterials).ThenInclude(compMat => compMat.Component)
                .ThenInclude(comp => comp.AsppDocComponents.Where(docComp => (from == null || docComp.Doc.DateCreate >= from) && (to == null || docComp.Doc.DateCreate < to)))
                .ThenInclude(docComp => docComp.Doc).ThenInclude(doc => doc.Order)
                .Include(material => material.AsppProcessMaterials).ThenInclude(procMat => procMat.Process)
                .ThenInclude(proc => proc.AsppDocProcesses.Where(docProc => (from == null || docProc.Doc.DateCreate >= from) && (to == null || docProc.Doc.DateCreate < to)))
                .ThenInclude(docProc => docProc.Doc).ThenInclude(doc => doc.Order)
                .Include(material => material.AsppDocCustomMaterials.Where(custom => (from == null || custom.Doc.DateCreate >= from) && (to == null || custom.Doc.DateCreate < to)))
                .ThenInclude(custom => custom.Doc).ThenInclude(doc => doc.AsppDocProcesses)
                .Include(material => material.AsppDocCustomMaterials).ThenInclude(custom => custom.Doc).ThenInclude(doc => doc.Order)
                .Include(material => material.AsppDocCustomMaterials).ThenInclude(custom => custom.Process);
        }

        /// <summary>
        /// One entry a material, its count summed over the order's documents; null for no order.
        /// </summary>
        public static AsppOrderReport ToAsppOrderReport(this AsppOrders order)
        {
            if (order == null)
                return null;

            var report = new AsppOrderReport((AsppOrder)order);
            foreach (var needs in order.AsppDocs.SelectMany(DocumentNeeds).GroupBy(need => need.Material.Id))
                report.Materials.Add(new AsppOrderReportMaterial(WithUnit(needs.First().Material)) { UnitCount = needs.Sum(need => need.Count) });

            return report;
        }

        /// <summary>
        /// The material's count in all, by order and by document of the order; null for no material.
        /// </summary>
        public static AsppMaterialReport ToAsppMaterialReport(this AsppMaterials material)
        {
            if (material == null)
                return null;

            var needs = material.AsppComponentMaterials
                .SelectMany(compMat => compMat.Component.AsppDocComponents.Select(docComp => (docComp.Doc, Count: compMat.MaterialUnitCount * docComp.ComponentUnitCount)))
                .Concat(material.AsppProcessMaterials.Where(procMat => !procMat.Process.Customizable)
                    .SelectMany(procMat => procMat.Process.AsppDocProcesses.Select(docProc => (docProc.Doc, Count: procMat.MaterialUnitCount * docProc.ProcessUnitCount))))
                .Concat(material.AsppDocCustomMaterials.Where(custom => custom.Process.Customizable)
                    .SelectMany(custom => custom.Doc.AsppDocProcesses.Where(docProc => docProc.ProcessId == custom.ProcessId)
                        .Select(docProc => (custom.Doc, Count: custom.MaterialUnitCount * docProc.ProcessUnitCount))));

            var report = new AsppMaterialReport(WithUnit(material));
            foreach (var orderNeeds in needs.GroupBy(need => need.Doc.OrderId))
            {
                var order = new AsppMaterialReportOrder((AsppOrder)orderNeeds.First().Doc.Order);
                foreach (var docNeeds in orderNeeds.GroupBy(need => need.Doc.Id))
                    order.Documents.Add(new AsppMaterialReportDoc((AsppDocument)docNeeds.First().Doc) { MaterialUnitCount = docNeeds.Sum(need => need.Count) });

                order.MaterialUnitCount = order.Documents.Sum(doc => doc.MaterialUnitCount);
                report.Orders.Add(order);
            }

            report.UnitCount = report.Orders.Sum(order => order.MaterialUnitCount);
            return report;
        }

        private static IEnumerable<(AsppMaterials Material, double Count)> DocumentNeeds(AsppDocs doc)
        {
            return doc.AsppDocComponents
                .SelectMany(docComp => docComp.Component.AsppComponentMaterials.Select(compMat => (compMat.Material, compMat.MaterialUnitCount * docComp.ComponentUnitCount)))
                .Concat(doc.AsppDocProcesses.SelectMany(docProc => (docProc.Process.Customizable
                        ? doc.AsppDocCustomMaterials.Where(custom => custom.ProcessId == docProc.ProcessId).Select(custom => (custom.Material, custom.MaterialUnitCount))
                        : docProc.Process.AsppProcessMaterials.Select(procMat => (procMat.Material, procMat.MaterialUnitCount)))
                    .Select(need => (need.Material, need.MaterialUnitCount * docProc.ProcessUnitCount))));
        }

        private static AsppMaterial WithUnit(AsppMaterials material)
        {
            var result = (AsppMaterial)material;
            result.Unit = material.Unit == null ? result.Unit : (AsppUnit)material.Unit;
            return result;
        }
    }
}
