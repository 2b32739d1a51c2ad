using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Core;
using Pelrinor.Sphere.Api.Core.Extensions;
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
    public class AsppRepository
    {
        private readonly sphereContext _sphereContext;
        private readonly ILogger<AsppRepository> _logger;

        public AsppRepository(sphereContext sphereContext, ILogger<AsppRepository> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        #region Orders

        public async Task<IEnumerable<AsppOrder>> GetOrders(LazyLoadArgs args, CancellationToken ct)
        {
            // All orders are loaded into memory; paging and projection from args are applied only
            // afterwards, to the loaded array.
            var orders = await _sphereContext.AsppOrders.AsNoTracking().ToArrayAsync(ct);

            return orders.ToAsppOrders().ApplyArgsProjection(args);
        }

        public async Task<int?> GetOrdersCount(LazyLoadArgs args, CancellationToken ct)
        {
            var count = await _sphereContext.AsppOrders.AsNoTracking().CountAsync(ct);

            // The count is always queried, but it is returned only when args is supplied; a null
            // args gives null.
            return args == null ? null : count;
        }

        public async Task<AsppOrder> GetOrder(int orderId, CancellationToken ct)
        {
            var order = await _sphereContext.AsppOrders.AsNoTracking().FirstOrDefaultAsync(order => order.OrderId == orderId, ct);

            return order.ToAsppOrder();
        }

        public async Task<AsppOrder> GetOrder(string orderNumber, CancellationToken ct)
        {
            var order = await _sphereContext.AsppOrders.AsNoTracking().FirstOrDefaultAsync(order => order.OrderNumber == orderNumber, ct);

            return order.ToAsppOrder();
        }

        /// <summary>
        /// Matching is case-insensitive, done by lowering both the pattern and the column, and
        /// finds the pattern anywhere in the text. A null searchPattern throws at the first
        /// ToLower. There is no ordering, so offset and limit pages are not stable between calls.
        /// </summary>
        public async Task<IEnumerable<AsppOrder>> SearchOrders(string searchPattern, int? limit, int? offset,
            CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppOrders.AsNoTracking().Where(order =>
                order.OrderNumber.ToLower().Contains(searchPattern) || order.Name.ToLower().Contains(searchPattern));

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.ToArrayAsync(ct);

            return entities.ToAsppOrders();
        }

        public async Task<AsppOrder> AddOrder(AsppOrder order, CancellationToken ct)
        {
            var lastPosition = await _sphereContext.AsppOrders
                .AsNoTracking()
                .OrderByDescending(o => o.Position)
                .Select(o => o.Position)
                .FirstOrDefaultAsync(ct);
            // The new position is one past the highest stored position. With no orders,
            // FirstOrDefault yields 0 and the first order gets position 1. Two concurrent adds can
            // read the same maximum and receive the same position.
            order.Position = lastPosition + 1;
            var entity = _sphereContext.AsppOrders.Add(order.ToAsppOrderEntity());

            await _sphereContext.SaveChangesAsync(ct);

            return entity.Entity.ToAsppOrder();
        }

        #endregion

        #region Documents

        public async Task<AsppDocument> GetDocument(int docId, CancellationToken ct)
        {
            var doc = await _sphereContext.AsppDocuments.AsNoTracking().FirstOrDefaultAsync(doc => doc.Id == docId, ct);

            return doc.ToAsppDocument();
        }

        public async Task<AsppDocument> GetDocument(int orderId, string documentNumber, CancellationToken ct)
        {
            var doc = await _sphereContext.AsppDocuments.AsNoTracking().FirstOrDefaultAsync(
                doc => doc.Number == documentNumber && doc.OrderId == orderId, ct);

            return doc.ToAsppDocument();
        }

        public async Task<IEnumerable<AsppDocument>> GetDocuments(int orderId, LazyLoadArgs args, CancellationToken ct)
        {
            var documents = await _sphereContext.AsppDocuments.AsNoTracking().Where(doc => doc.OrderId == orderId)
                .ToArrayAsync(ct);

            return documents.ToAsppDocuments().ApplyArgsProjection(args);
        }

        public async Task<int?> GetDocumentsCount(int orderId, LazyLoadArgs args, CancellationToken ct)
        {
            var count = await _sphereContext.AsppDocuments.AsNoTracking().CountAsync(doc => doc.OrderId == orderId, ct);

            // Same rule as GetOrdersCount: the count is returned only when args is not null.
            return args == null ? null : count;
        }

        public async Task<IEnumerable<AsppDocument>> SearchDocuments(string searchPattern, int orderId,
            int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppDocuments
                .AsNoTracking()
                .Where(doc => doc.OrderId == orderId &&
                              (doc.Number.ToLower().Contains(searchPattern) ||
                               doc.Name.ToLower().Contains(searchPattern)));

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.ToArrayAsync(ct);

            return entities.ToAsppDocuments();
        }

        public async Task<AsppDocument> AddDocument(AsppDocument document, CancellationToken ct)
        {
            // Only the document row is written; no audit entry is made here, and auditing is done
            // through AuditCreatedDocument.
            var entity = _sphereContext.AsppDocuments.Add(document.ToAsppDocumentEntity());

            await _sphereContext.SaveChangesAsync(ct);

            return entity.Entity.ToAsppDocument();
        }

        public async Task<AsppDocument> UpdateDocument(AsppDocument document, CancellationToken ct)
        {
            // Update attaches the mapped entity and marks all of its columns as modified, so
            // fields left at their defaults on the incoming document are written as well.
            var entity = _sphereContext.AsppDocuments.Update(document.ToAsppDocumentEntity());

            await _sphereContext.SaveChangesAsync(ct);

            return entity.Entity.ToAsppDocument();
        }

        #endregion

        #region Components

        public async Task<bool> AddComponent(int docId, AsppComponent component, CancellationToken ct)
        {
            // Loaded tracked and before the component is added, so these processes can be attached
            // as link targets. If the document has no processes, the second save writes nothing.
            var procsEntities = await _sphereContext.AsppTechProcesses
                .Where(proc => proc.Operation.DocumentId == docId)
                .ToArrayAsync(ct);

            var componentEntity = component.ToAsppComponentEntity();

            // The join row refers to the component by object rather than by id, so Entity
            // Framework fills in the component's generated key during the save below.
            var documentComponentEntity = new AsppDocumentComponents
            {
                DocumentId = docId,
                Component = componentEntity
            };

            _sphereContext.AsppComponents.Add(componentEntity);
            _sphereContext.AsppDocumentComponents.Add(documentComponentEntity);
            await _sphereContext.SaveChangesAsync(ct);

            // Runs only after the first save, so the component already has its database key; every
            // process already linked to the document gets a join row for the new component.
            var compProcessEntities = procsEntities
                .Select(proc => new AsppComponentTechProcesses { Component = componentEntity, Operation = proc })
                .ToList();

            _sphereContext.AsppComponentTechProcesses.AddRange(compProcessEntities);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }

        /// <summary>
        /// No CancellationToken is taken here; the components are inserted unlinked, with no
        /// document or process rows.
        /// </summary>
        public async Task<bool> AddComponents(IEnumerable<AsppComponent> components)
        {
            _sphereContext.AsppComponents.AddRange(components.Select(comp => comp.ToAsppComponentEntity()));

            await _sphereContext.SaveChangesAsync();

            return true;
        }

        /// <summary>
        /// Removes both the link between the document and the component and the component row
        /// itself, not just the link. Either one may be missing, and the call still saves and
        /// returns true.
        /// </summary>
        public async Task<bool> RemoveComponent(int docId, int componentId, CancellationToken ct)
        {
            var docCompEntity = await _sphereContext.AsppDocumentComponents.FirstOrDefaultAsync(dc => dc.DocumentId == docId && dc.ComponentId == componentId, ct);
            var compEntity = await _sphereContext.AsppComponents.FirstOrDefaultAsync(comp => comp.ComponentId == componentId, ct);

            if(docCompEntity != null)
                _sphereContext.AsppDocumentComponents.Remove(docCompEntity);

            if(compEntity != null)
                _sphereContext.AsppComponents.Remove(compEntity);

            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }

        public async Task<AsppComponent> GetComponent(int componentId, CancellationToken ct)
        {
            var compEntity = await _sphereContext.AsppComponents.FirstOrDefaultAsync(
                comp => comp.ComponentId == componentId, ct);

            return compEntity.ToAsppComponent();
        }

        public async Task<IEnumerable<AsppComponent>> GetComponents(int docId, CancellationToken ct)
        {
            var compEntities = await _sphereContext.AsppComponents.AsNoTracking()
                .Include(comp => comp.DocumentComponents)
                .Where(comp => comp.DocumentComponents.Any(docComp => docComp.DocumentId == docId))
                .ToArrayAsync(ct);

            return compEntities.ToAsppComponents();
        }

        public async Task<IEnumerable<AsppComponent>> SearchComponents(string searchPattern, int? documentId,
            int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppComponents.AsNoTracking()
                .Where(comp => comp.Name.ToLower().Contains(searchPattern) || comp.Code.ToLower().Contains(searchPattern));

            // The document filter is added only when documentId is given, and before offset and
            // limit, so paging counts only components linked to that document.
            if(documentId.HasValue)
                query = query.Include(comp => comp.DocumentComponents)
                    .Where(comp => comp.DocumentComponents.Any(dc => dc.DocumentId == documentId));

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.ToArrayAsync(ct);

            return entities.ToAsppComponents();
        }

        #endregion

        #region TechProcesses

        /// <summary>
        /// Mirrors AddComponent: the process is saved first, then linked to every component already
        /// attached to the document. With no components, only the process row is written.
        /// </summary>
        public async Task<bool> AddProcess(int docId, AsppTechProcess process, CancellationToken ct)
        {
            // Tracked on purpose, because these instances are reused as the Component side of the
            // new link rows.
            var compsEntities = await _sphereContext.AsppComponents
                .Where(comp => comp.DocumentComponents.Any(docComp => docComp.DocumentId == docId))
                .ToArrayAsync(ct);

            var techProcessEntity = process.ToAsppTechProcessEntity();

            _sphereContext.AsppTechProcesses.Add(techProcessEntity);
            await _sphereContext.SaveChangesAsync(ct);

            // Each new link row points at the process instance saved above, so it shares that
            // process's generated key.
            var compTechProcessEntities = compsEntities.Select(comp => new AsppComponentTechProcesses
            { Component = comp, Operation = techProcessEntity }).ToList();

            _sphereContext.AsppComponentTechProcesses.AddRange(compTechProcessEntities);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }

        public async Task<bool> RemoveProcess(int docId, int procId, CancellationToken ct)
        {
            var proc = await _sphereContext.AsppTechProcesses
                .Include(proc => proc.Operation)
                .FirstOrDefaultAsync(proc => proc.OperationId == procId && proc.Operation.DocumentId == docId, ct);

            // A missing process, or one that belongs to a different document, counts as already
            // removed and returns true without saving.
            if (proc == null)
                return true;

            _sphereContext.AsppTechProcesses.Remove(proc);
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }

        public async Task<AsppTechProcess> GetProcess(int procId, CancellationToken ct)
        {
            var procEntity = await _sphereContext.AsppTechProcesses
                .Include(proc => proc.Operation)
                .FirstOrDefaultAsync(proc => proc.OperationId == procId, ct);

            // Operation can still be null after the Include. In that case the document is looked
            // up by DocId together with its order and attached by hand. If no process is found,
            // null is passed on to ToAsppTechProcess.
            if (procEntity != null && procEntity.Operation == null)
            {
                procEntity.Operation = await _sphereContext.AsppDocuments.AsNoTracking()
                    .Include(doc => doc.Order)
                    .FirstOrDefaultAsync(doc => doc.Id == procEntity.DocId, ct);
            } 
            
            return procEntity.ToAsppTechProcess();
        }

        public async Task<IEnumerable<AsppTechProcess>> GetProcesses(int docId, CancellationToken ct)
        {
            // The projection reads only the listed columns. AsppCode comes from the related
            // Operation's Code, so that navigation has to be reachable from the query.
            var procEntities = await _sphereContext.AsppTechProcesses.AsNoTracking()
                .Include(proc => proc.Operation)
                .Where(proc => proc.Operation.DocumentId == docId)
                .Select(proc => new AsppTechProcessEntity
                {
                    OperationId = proc.OperationId,
                    DocId = proc.DocId,
                    Name = proc.Name,
                    AsppCode = proc.Operation.Code,
                    OperationNo = proc.OperationNo,
                    ProfessionId = proc.ProfessionId,
                    ShopId = proc.ShopId,
                    WorkCenterId = proc.WorkCenterId,
                    Qty = proc.Qty,
                    ProcType = proc.ProcType,
                    ProcessingRateHourly = proc.ProcessingRateHourly,
                    PericyclicAvgProcRate = proc.PericyclicAvgProcRate,
                    LaborIntensityAll = proc.LaborIntensityAll,
                    StepToStepType = proc.StepToStepType,
                    Version = proc.Version,
                    IsActual = proc.IsActual,
                    IsService = proc.IsService,
                    WithoutProcessing = proc.WithoutProcessing,
                    IsMachining = proc.IsMachining,
                    IsChip = proc.IsChip,
                    Order = proc.Order
                })
                .ToArrayAsync(ct);

            return procEntities.ToAsppTechProcesses();
        }

        public async Task<IEnumerable<AsppTechProcess>> SearchProcesses(string searchPattern, int? documentId, 
            int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppTechProcesses.AsNoTracking()
                .Include(proc => proc.Operation)
                .Where(proc => proc.Name.ToLower().Contains(searchPattern) || proc.Operation.Code.ToLower().Contains(searchPattern));

            // Like the component search, the document filter is applied before paging.
            if(documentId.HasValue)
                query = query.Where(proc => proc.Operation.DocumentId == documentId);

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            // Skip and Take are applied before this projection. There is no OrderBy, so pages are
            // in whatever order the database returns rows.
            var entities = await query.Select(proc => new AsppTechProcessEntity
            {
                OperationId = proc.OperationId,
                DocId = proc.DocId,
                Name = proc.Name,
                AsppCode = proc.Operation.Code,
                OperationNo = proc.OperationNo,
                ProfessionId = proc.ProfessionId,
                ShopId = proc.ShopId,
                WorkCenterId = proc.WorkCenterId,
                Qty = proc.Qty,
                ProcType = proc.ProcType,
                ProcessingRateHourly = proc.ProcessingRateHourly,
                PericyclicAvgProcRate = proc.PericyclicAvgProcRate,
                LaborIntensityAll = proc.LaborIntensityAll,
                StepToStepType = proc.StepToStepType,
                Version = proc.Version,
                IsActual = proc.IsActual,
                IsService = proc.IsService,
                WithoutProcessing = proc.WithoutProcessing,
                IsMachining = proc.IsMachining,
                IsChip = proc.IsChip
            }).ToArrayAsync(ct);

            return entities.ToAsppTechProcesses();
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

        public async Task<AsppMaterial> AddMaterial(AsppMaterial material)
        {
            var entity = _sphereContext.AsppMaterials.Add(material.ToAsppMaterialEntity());

            await _sphereContext.SaveChangesAsync();

            return entity.Entity.ToAsppMaterial();
        }

        public async Task<IEnumerable<AsppMaterial>> GetMaterialsForComponent(int componentId, CancellationToken ct)
        {
            // Returns one material per link row for the component; no duplicates are removed.
            var entities = await _sphereContext.AsppComponentMaterials.AsNoTracking()
                .Where(mtm => mtm.ComponentId == componentId)
                .Select(mtm => mtm.Material)
                .ToArrayAsync(ct);

            return entities.ToAsppMaterials();
        }

        public async Task<IEnumerable<AsppMaterial>> GetMaterialsForProcess(int processId, int? docId, CancellationToken ct)
        {
            var query = _sphereContext.AsppProcessMaterials.AsNoTracking()
                .Include(mtm => mtm.Operation)
                .ThenInclude(operation => operation.Document)
                .AsQueryable();

            // When docId is null, neither filter is applied, including the processId filter, so
            // the query returns the materials of every process.
            if(docId.HasValue)
                query = query.Where(mtm => mtm.Operation.Document.Id == docId && mtm.OperationId == processId);

            var entities = await query.Select(mtm => mtm.Material).ToArrayAsync(ct);

            return entities.ToAsppMaterials();
        }

        /// <summary>
        /// The search goes through the process-material links, so a material used by several
        /// matching processes appears once per link.
        /// </summary>
        public async Task<IEnumerable<AsppMaterial>> SearchMaterials(string searchPattern, int? processId, int? limit, int? offset, CancellationToken ct)
        {
            searchPattern = searchPattern.ToLower();
            var query = _sphereContext.AsppProcessMaterials.AsNoTracking()
                .Include(mtm => mtm.Operation)
                .Where(mtm => mtm.Material.Name.ToLower().Contains(searchPattern) || mtm.Material.Code.ToLower().Contains(searchPattern));

            // The process filter comes before Skip and Take, so paging counts only that process's
            // links.
            if (processId.HasValue)
                query = query.Where(mtm => mtm.OperationId == processId);

            if (offset.HasValue)
                query = query.Skip(offset.Value);

            if (limit.HasValue)
                query = query.Take(limit.Value);

            var entities = await query.Select(mtm => mtm.Material).ToArrayAsync(ct);

            return entities.ToAsppMaterials();
        }

        #endregion

        #region Reports

        public async Task<AsppOrderReport> GetOrderReport(AsppOrderReportRequest request, CancellationToken ct)
        {
            // The database function is given the order id and both period bounds. Only its first
            // row is used, and an empty result yields null, which is passed on to
            // ToAsppOrderReport.
            var entity = await _sphereContext.AsppFnOrderReport(request.OrderId, request.Period.Start, request.Period.End).FirstOrDefaultAsync(ct);

            return entity.ToAsppOrderReport();
        }

        public async Task<AsppMaterialReport> GetMaterialReport(Period period, int matId, CancellationToken ct)
        {
            // Same shape as the order report: only the first row for the material and period is
            // used.
            var entity = await _sphereContext.AsppFnMaterialReport(matId, period.Start, period.End).FirstOrDefaultAsync(ct);

            return entity.ToAsppMaterialReport();
        }

        #endregion



        #region Auditing

        public async Task<bool> AuditCreatedOrder(Guid userUid, AsppOrder order, CancellationToken ct)
        {
            await _sphereContext.AuditOrderCreated(userUid, order.OrderNumber, ct);

            return true;
        }

        public async Task<bool> AuditCreatedDocument(Guid userUid, AsppDocument document, CancellationToken ct)
        {
            await _sphereContext.AuditDocumentCreated(userUid, document.OrderId, document.Number, ct);

            return true;
        }

        public async Task<bool> AuditUpdatedDocument(Guid userUid, AsppDocument document, CancellationToken ct)
        {
            await _sphereContext.AuditDocumentUpdated(userUid, document.OrderId, document.Number, ct);

            return true;
        }

        public async Task<bool> AuditAddComponent(Guid userUid, int docId, AsppComponent component, CancellationToken ct)
        {
            await _sphereContext.AuditAddComponent(userUid, docId, component.Code, ct);

            return true;
        }

        /// <summary>
        /// The audit stores the component id as text, whereas adding a component records its Code.
        /// </summary>
        public async Task<bool> AuditRemoveComponent(Guid userUid, int docId, int componentId, CancellationToken ct)
        {
            await _sphereContext.AuditRemoveComponent(userUid, docId, componentId.ToString(), ct);

            return true;
        }

        public async Task<bool> AuditAddProcess(Guid userUid, int docId, AsppTechProcess process, CancellationToken ct)
        {
            await _sphereContext.AuditAddProcess(userUid, docId, process.OperationNo, ct);

            return true;
        }

        /// <summary>
        /// The process id is recorded as text, whereas adding a process records its OperationNo.
        /// </summary>
        public async Task<bool> AuditRemoveProcess(Guid userUid, int docId, int procId, CancellationToken ct)
        {
            await _sphereContext.AuditRemoveProcess(userUid, docId, procId.ToString(), ct);

            return true;
        }

        #endregion

        #region Data Fill

        /// <summary>
        /// The process list is filtered lazily and enumerated once for each Select below; none of
        /// the three sequences is evaluated or stored, and the method always returns true.
        /// </summary>
        public async Task<bool> FillProcessesData(IEnumerable<AsppTechProcess> processes)
        {
            var processesWithMissedData = processes
                .Where(proc => proc.WorkCenter == null || proc.Profession == null || proc.Shop == null);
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
