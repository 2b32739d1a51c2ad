using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Aspp.Reports;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository
{
    /// <summary>
    /// Registered as a scoped service, so each scope gets its own repository and shares that
    /// scope's context.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class AsppRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<AsppRepository> _logger;

        public AsppRepository(sphereContext sphereContext, ILogger<AsppRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        #region Orders

        public async Task<AsppOrder> GetOrder(int orderId, CancellationToken ct)
        {
            var order = await _sphereContext.AsppOrders.AsNoTracking().FirstOrDefaultAsync(order => order.Id == orderId, ct);

            return order is null ? null : (AsppOrder)order;
        }

        public async Task<AsppOrder> GetOrder(string orderNumber, CancellationToken ct)
        {
            var order = await _sphereContext.AsppOrders.AsNoTracking().FirstOrDefaultAsync(order => order.Number == orderNumber, ct);

            return order is null ? null : (AsppOrder)order;
        }

        /// <summary>
        /// Matching is case-insensitive, done by lowering both the pattern and the number, and
        /// finds the pattern anywhere in it. A null searchPattern throws at the first
        /// ToLower. There is no ordering, so offset and limit pages are not stable between calls.
        /// </summary>
        public async Task<IEnumerable<AsppOrder>> SearchOrders(string searchPattern, int? limit, int? offset,
            CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppOrders.AsNoTracking().Where(order =>
                order.Number.ToLower().Contains(searchPattern));

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.ToArrayAsync(ct);

            return entities.Select(order => (AsppOrder)order);
        }

        #endregion

        #region Documents

        public async Task<AsppDocument> GetDocument(int docId, CancellationToken ct)
        {
            var doc = await _sphereContext.AsppDocs.AsNoTracking().FirstOrDefaultAsync(doc => doc.Id == docId, ct);

            return doc is null ? null : (AsppDocument)doc;
        }

        public async Task<AsppDocument> GetDocument(int orderId, string documentNumber, CancellationToken ct)
        {
            var doc = await _sphereContext.AsppDocs.AsNoTracking().FirstOrDefaultAsync(
                doc => doc.Number == documentNumber && doc.OrderId == orderId, ct);

            return doc is null ? null : (AsppDocument)doc;
        }

        public async Task<IEnumerable<AsppDocument>> GetDocuments(int orderId, LazyLoadArgs args, CancellationToken ct)
        {
            // The documents are paged, sorted and filtered by args in the database.
            return await GetAsppDocumentsAsync(orderId, args, ct);
        }

        public async Task<int?> GetDocumentsCount(int orderId, LazyLoadArgs args, CancellationToken ct)
        {
            // The documents are filtered by args as GetDocuments filters them. Same rule as
            // GetOrdersCount: the count is returned only when args is not null.
            return args == null ? null : await GetAsppDocumentsCountAsync(orderId, args, ct);
        }

        public async Task<IEnumerable<AsppDocument>> SearchDocuments(string searchPattern, int orderId,
            int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppDocs
                .AsNoTracking()
                .Where(doc => doc.OrderId == orderId && doc.Number.ToLower().Contains(searchPattern));

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.ToArrayAsync(ct);

            return entities.Select(doc => (AsppDocument)doc);
        }

        public async Task<AsppDocument> UpdateDocument(AsppDocument document, CancellationToken ct)
        {
            // The document row, its processes and its components are written in one transaction,
            // without touching the order the document belongs to.
            return await UpdateDocumentAsync(document, ct);
        }

        #endregion

        #region Components

        /// <summary>
        /// Removes the link between the document and the component, and the component row itself
        /// when that link was its last one. Either one may be missing, and the call still saves and
        /// returns true.
        /// </summary>
        public async Task<bool> RemoveComponent(int docId, int componentId, CancellationToken ct)
        {
            var docCompEntity = await _sphereContext.AsppDocComponents.FirstOrDefaultAsync(dc => dc.DocId == docId && dc.ComponentId == componentId, ct);
            var compEntity = await _sphereContext.AsppComponents.FirstOrDefaultAsync(comp => comp.Id == componentId, ct);

            if(docCompEntity != null)
                _sphereContext.AsppDocComponents.Remove(docCompEntity);

            if(compEntity != null && docCompEntity != null
               && !await _sphereContext.AsppDocComponents.AnyAsync(dc => dc.ComponentId == componentId && dc.DocId != docId, ct))
                _sphereContext.AsppComponents.Remove(compEntity);

            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }

        public async Task<AsppComponent> GetComponent(int componentId, CancellationToken ct)
        {
            return await GetComponentAsync(componentId, ct);
        }

        public async Task<IEnumerable<AsppComponent>> GetComponents(int docId, CancellationToken ct)
        {
            // Each component carries its unit and its work volume in the document.
            return await GetDocComponents(docId, ct);
        }

        public async Task<IEnumerable<AsppComponent>> SearchComponents(string searchPattern, int? documentId,
            int? limit, int? offset, CancellationToken ct)
        {
            // The document filter is applied before offset and limit, so paging counts only
            // components linked to that document.
            return await FindDetailsAsync(documentId, searchPattern, limit, offset, ct);
        }

        #endregion

        #region TechProcesses

        /// <summary>
        /// Links the process to the document with its work volume; the materials of a customizable
        /// process are stored for the document as well.
        /// </summary>
        public async Task<bool> AddProcess(int docId, AsppTechProcess process, CancellationToken ct)
        {
            return await AddTechProcess(docId, process, ct);
        }

        public async Task<bool> RemoveProcess(int docId, int procId, CancellationToken ct)
        {
            // A process that is not linked to the document counts as already removed and returns
            // true.
            await DeleteDocTechProcessAsync(docId, procId, ct);

            return true;
        }

        public async Task<AsppTechProcess> GetProcess(int procId, CancellationToken ct)
        {
            // If no process is found, null is returned.
            return await GetTechProcess(procId, ct);
        }

        public async Task<IEnumerable<AsppTechProcess>> GetProcesses(int docId, CancellationToken ct)
        {
            // Each process carries its unit and its work volume in the document.
            return await GetDocProcesses(docId, ct);
        }

        public async Task<IEnumerable<AsppTechProcess>> SearchProcesses(string searchPattern, int? documentId, 
            int? limit, int? offset, CancellationToken ct)
        {
            // Like the component search, the document filter is applied before paging.
            return await SearchThProcesses(documentId, searchPattern, limit, offset, ct);
        }

        #endregion

        #region Materials

        /// <summary>
        /// Only Id, Code, Name and the unit's Name are filled in; the unit's Id and Code stay at
        /// their default values.
        /// </summary>
        public async Task<IEnumerable<AsppMaterial>> GetMaterials()
        {
            return await _sphereContext.AsppMaterials
                .AsNoTracking()
                .Select(materials => new AsppMaterial
                {
                    Id = materials.Id,
                    Code = materials.Code,
                    Name = materials.Name,
                    Unit = new AsppUnit
                    {
                        Name = materials.Unit.Name
                    }
                })
                .ToArrayAsync();
        }
        
        /// <summary>
        /// Returns null when no unit has exactly this name. If names repeat, the first match is
        /// taken, in no defined order.
        /// </summary>
        public async Task<AsppUnit> GetUnitByName(string unitName)
        {
            return await _sphereContext.AsppUnits
                .AsNoTracking()
                .Where(unit => unit.Name == unitName)
                .Select(unit => new AsppUnit
                {
                    Id = unit.Id,
                    Code = unit.Code,
                    Name = unit.Name
                })
                .FirstOrDefaultAsync();
        }

        public async Task<IEnumerable<AsppMaterial>> GetMaterialsForComponent(int componentId, CancellationToken ct)
        {
            // Returns one material per link row for the component; no duplicates are removed.
            var entities = await _sphereContext.AsppComponentMaterials.AsNoTracking()
                .Where(mtm => mtm.ComponentId == componentId)
                .Select(mtm => mtm.Material)
                .ToArrayAsync(ct);

            return entities.Select(material => (AsppMaterial)material);
        }

        public async Task<IEnumerable<AsppMaterial>> GetMaterialsForProcess(int processId, int? docId, CancellationToken ct)
        {
            var query = _sphereContext.AsppProcessMaterials.AsNoTracking()
                .Include(mtm => mtm.Process)
                .ThenInclude(process => process.AsppDocProcesses)
                .Where(mtm => mtm.ProcessId == processId);

            // With a docId, only a process linked to that document gives its materials.
            if(docId.HasValue)
                query = query.Where(mtm => mtm.Process.AsppDocProcesses.Any(docProcess => docProcess.DocId == docId));

            var entities = await query.Select(mtm => mtm.Material).ToArrayAsync(ct);

            return entities.Select(material => (AsppMaterial)material);
        }

        /// <summary>
        /// The search goes through the process-material links, so a material used by several
        /// matching processes appears once per link.
        /// </summary>
        public async Task<IEnumerable<AsppMaterial>> SearchMaterials(string searchPattern, int? processId, int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppProcessMaterials.AsNoTracking()
                .Include(mtm => mtm.Process)
                .Where(mtm => mtm.Material.Name.ToLower().Contains(searchPattern) || mtm.Material.Code.ToLower().Contains(searchPattern));

            // The process filter comes before Skip and Take, so paging counts only that process's
            // links.
            if (processId.HasValue)
                query = query.Where(mtm => mtm.ProcessId == processId);

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.Select(mtm => mtm.Material).ToArrayAsync(ct);

            return entities.Select(material => (AsppMaterial)material);
        }

        #endregion

        #region Reports

        public async Task<AsppOrderReport> GetOrderReport(AsppOrderReportRequest request, CancellationToken ct)
        {
            // The query is given the order id and both period bounds. An unknown order yields null,
            // which is passed on to ToAsppOrderReport.
            var entity = await _sphereContext.AsppFnOrderReport(request.Order.Id, request.Period.Start, request.Period.End).FirstOrDefaultAsync(ct);

            return entity.ToAsppOrderReport();
        }

        public async Task<AsppMaterialReport> GetMaterialReport(Period period, int matId, CancellationToken ct)
        {
            // Same shape as the order report: the material with its use in the period.
            var entity = await _sphereContext.AsppFnMaterialReport(matId, period.Start, period.End).FirstOrDefaultAsync(ct);

            return entity.ToAsppMaterialReport();
        }

        #endregion



        #region Auditing

        public async Task<bool> AuditCreatedOrder(Guid userUid, AsppOrder order, CancellationToken ct)
        {
            return await AddAuditOrdersAsync(order, userUid, ct);
        }

        public async Task<bool> AuditCreatedDocument(Guid userUid, AsppDocument document, CancellationToken ct)
        {
            return await AddAuditDocument(document, userUid, ct);
        }

        public async Task<bool> AuditUpdatedDocument(Guid userUid, AsppDocument document, CancellationToken ct)
        {
            return await AddAuditDocumentsAsync(document, userUid, ct);
        }

        public async Task<bool> AuditAddComponent(Guid userUid, int docId, AsppComponent component, CancellationToken ct)
        {
            return await AddAuditComponent(docId, userUid, component, ct);
        }

        /// <summary>
        /// The audit stores the component id, whereas adding a component records the whole component.
        /// </summary>
        public async Task<bool> AuditRemoveComponent(Guid userUid, int docId, int componentId, CancellationToken ct)
        {
            return await AddAuditDocumentsComponentAsync(docId, userUid, componentId, ct);
        }

        public async Task<bool> AuditAddProcess(Guid userUid, int docId, AsppTechProcess process, CancellationToken ct)
        {
            return await AddAuditTechProcess(docId, userUid, process, ct);
        }

        /// <summary>
        /// The process id is recorded, whereas adding a process records the whole process.
        /// </summary>
        public async Task<bool> AuditRemoveProcess(Guid userUid, int docId, int procId, CancellationToken ct)
        {
            return await AddAuditDocumentsTechProcessAsync(docId, userUid, procId, ct);
        }

        #endregion
    }
}
