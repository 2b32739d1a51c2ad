/*
 * Writes audit rows for orders and documents, imports tech processes with their materials and
 * units, and reads one component by id. Each audit method builds one row with a fixed ActionType
 * and a JSON payload made with the shared _auditSerializerOptions, saves it at once, and turns any
 * exception into a logged warning and a false result. The import collects distinct units by code
 * first. It then inserts units, processes, materials and process-material links in that order
 * inside one transaction, because each later row needs the database Id of an earlier one.
 */
namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

using Data;
using Data.Aspp;
using Data.Models;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public partial class AsppRepository
{
    /// <summary>
    /// Records the whole order as serialized JSON with ActionType 1. A failed serialization or save
    /// is logged and returned as false, so callers must check the result.
    /// </summary>
    public async Task<bool> AddAuditOrdersAsync(AsppOrder order, Guid userUid, CancellationToken ct)
    {
        try
        {
            AsppAuditOrders finalAudit = new AsppAuditOrders
            {
                OrderId = order.Id,
                ActionType = 1,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(order, _auditSerializerOptions),
            };
            _sphereContext.AsppAuditOrders.Add(finalAudit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка добавления записи аудита при создании заказа");
            return false;
        }
    }

    /// <summary>
    /// ActionType 0b1 &lt;&lt; 3 equals 8. Only the component id is serialized into Changes, not
    /// the component itself.
    /// </summary>
    public async Task<bool> AddAuditDocumentsComponentAsync(int docId, Guid userUid, int componentId, CancellationToken ct)
    {
        try
        {
            AsppAuditDocuments finalAudit = new AsppAuditDocuments
            {
                DocumentId = docId,
                ActionType = 0b1 << 3,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(componentId, _auditSerializerOptions),
            };
            _sphereContext.AsppAuditDocuments.Add(finalAudit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка добавления записи аудита при удалении детали для документа");
            return false;
        }
    }

    /// <summary>
    /// ActionType 0b1 &lt;&lt; 5 equals 32, and Changes holds only the process id.
    /// </summary>
    public async Task<bool> AddAuditDocumentsTechProcessAsync(int docId, Guid userUid, int procId, CancellationToken ct)
    {
        try
        {
            AsppAuditDocuments finalAudit = new AsppAuditDocuments
            {
                DocumentId = docId,
                ActionType = 0b1 << 5,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(procId, _auditSerializerOptions),
            };
            _sphereContext.AsppAuditDocuments.Add(finalAudit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка добавления записи аудита при удалении техпроцесса для документа");
            return false;
        }
    }

    /// <summary>
    /// ActionType 1 &lt;&lt; 1 equals 2, and the full document is serialized into Changes.
    /// </summary>
    public async Task<bool> AddAuditDocumentsAsync(AsppDocument document, Guid userUid, CancellationToken ct)
    {
        try
        {
            AsppAuditDocuments finalAudit = new AsppAuditDocuments
            {
                DocumentId = document.Id,
                ActionType = 1 << 1,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(document, _auditSerializerOptions),
            };
            _sphereContext.AsppAuditDocuments.Add(finalAudit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ошибка добавления записи аудита при обновлении документа");
            return false;
        }
    }


    /// <summary>
    /// Process.Unit and every material's Unit must be non-null. The collection loop runs before the
    /// try block, so a null unit throws instead of returning false.
    /// </summary>
    public async Task<bool> AddMaterialsAndProcessesAsync(IEnumerable<AsppTechProcess> processes)
    {
        Dictionary<string, AsppUnit> units = new Dictionary<string, AsppUnit>();
        foreach (AsppTechProcess process in processes)
        {
            foreach (AsppUnit materialUnit in process.Materials.Select(x => x.Unit).Append(process.Unit))
            {
                // Code "011" is rewritten to "018" before the duplicate check, so both codes
                // collapse into a single "018" unit. The rewrite also changes the caller's
                // material or process object.
                if (materialUnit.Code == "011")
                {
                    materialUnit.Code = "018";
                }
                // The first unit seen for a code supplies its name. Later units with the same code
                // but a different name are ignored.
                if (!units.ContainsKey(materialUnit.Code))
                {
                    AsppUnit unit = new AsppUnit
                    {
                        Code = materialUnit.Code,
                        Name = materialUnit.Name,
                    };
                    // Whatever name the input carries for code "018", including one rewritten from
                    // "011", is replaced with this fixed name.
                    if (unit.Code == "018")
                    {
                        unit.Name = "ПОГ М";
                    }
                    units.Add(unit.Code, unit);
                }
            }
        }

        // Every insert below is either committed together or rolled back together.
        IDbContextTransaction? transaction = _sphereContext.Database.BeginTransaction();

        try
        {
            foreach (AsppUnit unitS in units.Values)
            {
                AsppUnits unit = (AsppUnits)unitS;
                this._sphereContext.AsppUnits.Add(unit);
                await _sphereContext.SaveChangesAsync();
                unitS.Id = unit.Id;
            }

            foreach (AsppTechProcess process in processes)
            {
                // The process takes the stored unit of its unit code, collected above with the
                // materials' units.
                process.Unit.Id = units.Values.First(u => u.Code == process.Unit.Code).Id;
                AsppProcesses novProcess = (AsppProcesses)process;
                _sphereContext.AsppProcesses.Add(novProcess);
                await _sphereContext.SaveChangesAsync();
                process.Id = novProcess.Id;

                foreach (AsppMaterial material in process.Materials)
                {
                    // Materials are matched against the database by Code alone. The projection
                    // loads only the Id, and a material that already exists keeps the unit stored
                    // with it.
                    AsppMaterials? existingMaterial = await _sphereContext.AsppMaterials
                        .Where(x => x.Code == material.Code)
                        .Select(x => new AsppMaterials { Id = x.Id })
                        .FirstOrDefaultAsync();

                    if (existingMaterial == null)
                    {
                        // This lookup by code always succeeds because the first loop added every
                        // material's unit code. The in-place "011" to "018" rewrite makes the
                        // codes match.
                        material.Unit.Id = units[material.Unit.Code].Id;
                        AsppMaterials newMaterial = (AsppMaterials)material;
                        _sphereContext.AsppMaterials.Add(newMaterial);
                        await _sphereContext.SaveChangesAsync();
                        material.Id = newMaterial.Id;
                    }
                    else
                    {
                        material.Id = existingMaterial.Id;
                    }

                    // One link row is added for each material of each process. A null UnitCount is
                    // stored as 0.
                    _sphereContext.AsppProcessMaterials.Add(new AsppProcessMaterials
                    {
                        ProcessId = process.Id,
                        MaterialId = material.Id,
                        MaterialUnitCount = material.UnitCount.GetValueOrDefault(),
                    });
                    await _sphereContext.SaveChangesAsync();
                }
            }

            // Commit happens only after every unit, process, material and link has been saved.
            transaction.Commit();
            return true;
        }
        catch (Exception ex)
        {
            // All inserted rows are undone. Ids already copied onto the caller's units, processes
            // and materials stay set, even though those rows no longer exist.
            transaction.Rollback();
            _logger.LogError(ex, "Ошибка транзакции при добавлении данных");
            return false;
        }
        finally
        {
            transaction?.Dispose();
        }
    }

    public async Task<AsppComponent?> GetComponentAsync(int componentId, CancellationToken ct)
    {
        try
        {
            // The query projects into new objects without tracking. UnitCount is set to null
            // because a component read this way carries no quantity.
            AsppComponent? component = await _sphereContext.AsppComponents
                .AsNoTracking()
                .Where(component => component.Id == componentId)
                .Select(component => new AsppComponent
                {
                    Id = component.Id,
                    Code = component.Code,
                    Name = component.Name,
                    Unit = new AsppUnit
                    {
                        Id = component.Unit.Id,
                        Code = component.Unit.Code,
                        Name = component.Unit.Name,
                    },
                    UnitCount = null,
                })
                .FirstOrDefaultAsync(ct);
            return component;
        }
        catch (Exception ex)
        {
            // Null is returned both when no component has this id and when the query fails, so
            // callers cannot tell the two cases apart.
            _logger.LogError(ex, $"Ошибка получения детали {componentId}");
            return null;
        }
    }
}
