/*
 * Persists new ASPP records through the shared EF Core context: documents with their process,
 * custom-material and component rows, standalone materials, orders, single tech processes, and
 * audit entries. Each method converts the incoming API model to its database entity with an
 * explicit cast, saves it, and maps the stored entity back where a result is returned. Any
 * exception is caught and logged; the method then returns null or false instead of throwing. The
 * audit methods serialize the given model to JSON with _auditSerializerOptions. AddAuditDocument
 * reads document.Id, so it needs a document that already has its stored key, such as the one
 * AddDocument returns.
 */
using System.Text.Json;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

/// <summary>
///     Репозиторий проекта АСППП.
/// </summary>
public partial class AsppRepository
{
    /// <summary>
    ///     Добавляет документ.
    /// </summary>
    /// <param name="document">Документ.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Документ.</returns>
    public async Task<AsppDocument?> AddDocument(AsppDocument document, CancellationToken ct)
    {
        // Zeroing Id makes the database generate the key, so a client-supplied id is ignored; a
        // null Number stays null after trimming.
        document.Id = 0;
        document.Number = document.Number?.Trim();
        // The document and its child rows are written in up to three SaveChangesAsync calls, so
        // the explicit transaction lets a failure in a later call roll back the rows already
        // saved.
        using var transaction = _sphereContext.Database.BeginTransaction();
        try
        {
            var db = (AsppDocs)document;
            // Add marks every reachable navigation as new, so clearing Order keeps EF from also
            // inserting the attached order object.
            db.Order = null;
            _sphereContext.AsppDocs.Add(db);
            // This first save assigns db.Id, which every process, material and component row below
            // uses as DocId.
            await _sphereContext.SaveChangesAsync(ct);
            if (document.Processes is not null)
            {
                foreach (var process in document.Processes)
                {
                    _sphereContext.AsppDocProcesses.Add(new AsppDocProcesses
                    {
                        DocId = db.Id,
                        ProcessId = process.Id,
                        ProcessUnitCount = process.UnitCount ?? 0
                    });
                    // Material rows are written only for customizable processes; a
                    // non-customizable process with three materials yields one process row and no
                    // material rows.
                    if (!process.Customizable || process.Materials is null)
                        continue;

                    foreach (var material in process.Materials)
                    {
                        _sphereContext.AsppDocCustomMaterials.Add(new AsppDocCustomMaterials
                        {
                            DocId = db.Id,
                            ProcessId = process.Id,
                            MaterialId = material.Id,
                            MaterialUnitCount = material.UnitCount ?? 0
                        });
                    }
                }

                // All process and material rows for the document go to the database in this single
                // save.
                await _sphereContext.SaveChangesAsync(ct);
            }

            if (document.Components is not null)
            {
                foreach (var component in document.Components)
                {
                    _sphereContext.AsppDocComponents.Add(new AsppDocComponents
                    {
                        DocId = db.Id,
                        ComponentId = component.Id,
                        ComponentUnitCount = component.UnitCount ?? 0
                    });
                }

                await _sphereContext.SaveChangesAsync(ct);
            }

            // Mapping back from the saved entity carries the generated Id into document for the
            // reload below.
            document = (AsppDocument)db;

            transaction.Commit();
        }
        catch (Exception e)
        {
            // After a rollback no partial document remains; callers only see null and get no
            // detail about the error.
            transaction.Rollback();
            _logger.LogError(e, "Ошибка транзакции при добавлении документа " + document.Number);
            return null;
        }

        // The reload uses CancellationToken.None, so once the transaction is committed the
        // caller's token cannot cancel the read.
        return await GetDocumentAsync(document.Id, CancellationToken.None);
    }

    /// <summary>
    ///     Добавляет материал.
    /// </summary>
    /// <param name="material"> Материал.</param>
    public async Task<AsppMaterial?> AddMaterial(AsppMaterial material)
    {
        try
        {
            // As with documents, the key is reset so the database assigns it.
            material.Id = 0;
            var dbVal = (AsppMaterials)material;
            _sphereContext.AsppMaterials.Add(dbVal);
            await _sphereContext.SaveChangesAsync();
            // The material is read back untracked by its new Id; only the unit's Name is
            // projected, so other AsppUnit members keep their defaults.
            return await _sphereContext.AsppMaterials.AsNoTracking()
                .Where(materials => materials.Id == dbVal.Id)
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
                .FirstAsync();
        }
        catch (Exception e)
        {
            // This catch also covers FirstAsync, which throws if no row matches the new Id; the
            // method then returns null.
            _logger.LogError(e, "");
            return null;
        }
    }

    /// <summary>
    ///     Добавляет заказ.
    /// </summary>
    public async Task<AsppOrder?> AddOrder(AsppOrder order, CancellationToken ct)
    {
        order.Id = 0;
        order.Number = order.Number?.Trim();
        try
        {
            var dbEntity = (AsppOrders)order;
            _sphereContext.AsppOrders.Add(dbEntity);
            await _sphereContext.SaveChangesAsync(ct);
            // Detaching stops the context from tracking the entity after the method returns, so
            // later work on the same context does not treat it as a tracked entity.
            _sphereContext.Entry(dbEntity).State = EntityState.Detached;
            return (AsppOrder)dbEntity;
        }
        catch (Exception e)
        {
            // The message uses the trimmed Number, or an empty value if Number was null.
            _logger.LogError(e, $"Ошибка добавления заказа \"{order.Number}\"");
            return null;
        }
    }

    /// <summary>
    ///     Добавляет технологический процесс.
    /// </summary>
    /// <param name="docId">ИД документа.</param>
    /// <param name="process">Технологический процесс.</param>
    public async Task<bool> AddTechProcess(int docId, AsppTechProcess process, CancellationToken ct)
    {
        // No explicit transaction is opened here; the process row and its material rows are
        // written by one SaveChangesAsync call and are not staged separately.
        try
        {
            _sphereContext.AsppDocProcesses.Add(new AsppDocProcesses
            {
                DocId = docId,
                ProcessId = process.Id,
                ProcessUnitCount = process.UnitCount ?? 0
            });
            // Same rule as in AddDocument: material rows only for a customizable process with a
            // non-null material list.
            if (process.Customizable && process.Materials is not null)
            {
                foreach (var material in process.Materials)
                {
                    _sphereContext.AsppDocCustomMaterials.Add(new AsppDocCustomMaterials
                    {
                        DocId = docId,
                        ProcessId = process.Id,
                        MaterialId = material.Id,
                        MaterialUnitCount = material.UnitCount ?? 0
                    });
                }
            }

            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при добавлении техпроцесса {process.Code} для документа {docId}");
            // False covers every failure, including a duplicate process for the document or an
            // unknown docId if the database rejects it.
            return false;
        }
    }

    /// <summary>
    ///     Добавляет запись аудита при добавлении детали для документа.
    /// </summary>
    /// <param name="docId">ИД документа.</param>
    /// <param name="userUid">ИД пользователя.</param>
    /// <param name="component">Деталь.</param>
    /// <param name="ct">Токен отмены.</param>
    public async Task<bool> AddAuditComponent(
        int docId,
        Guid userUid,
        AsppComponent component,
        CancellationToken ct)
    {
        try
        {
            // The whole component model is kept as JSON, and the action type is stored as the
            // enum's integer value.
            var audit = new AsppAuditDocuments
            {
                DocumentId = docId,
                ActionType = (int)AsppAuditDocActionTypes.AddComponent,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(component, _auditSerializerOptions)
            };
            _sphereContext.AsppAuditDocuments.Add(audit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            // A failed audit write is logged only as a warning and returns false, so callers can
            // go on after the component itself was added.
            _logger.LogWarning(e, "Ошибка добавления записи аудита при добавлении детали для документа");
            return false;
        }
    }

    /// <summary>
    ///     Добавляет запись аудита при добавлении техпроцесса для документа.
    /// </summary>
    /// <param name="docId">ИД документа.</param>
    /// <param name="userUid">ИД пользователя.</param>
    /// <param name="process">Техпроцесс.</param>
    /// <param name="ct">Токен отмены.</param>
    public async Task<bool> AddAuditTechProcess(
        int docId,
        Guid userUid,
        AsppTechProcess process,
        CancellationToken ct)
    {
        try
        {
            // Same shape as the component audit, with AddProcess as the action type and the
            // serialized process as Changes.
            var audit = new AsppAuditDocuments
            {
                DocumentId = docId,
                ActionType = (int)AsppAuditDocActionTypes.AddProcess,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(process, _auditSerializerOptions)
            };
            _sphereContext.AsppAuditDocuments.Add(audit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Ошибка добавления записи аудита при добавлении техпроцесса для документа");
            return false;
        }
    }

    /// <summary>
    ///     Добавляет запись аудита при создании документа.
    /// </summary>
    /// <param name="document">Документ.</param>
    /// <param name="userUid">ИД пользователя.</param>
    /// <param name="ct">Токен отмены.</param>
    public async Task<bool> AddAuditDocument(AsppDocument document, Guid userUid, CancellationToken ct)
    {
        try
        {
            // DocumentId comes from document.Id, so a document not yet saved would be audited
            // under Id 0.
            var audit = new AsppAuditDocuments
            {
                DocumentId = document.Id,
                ActionType = (int)AsppAuditDocActionTypes.Add,
                UserUid = userUid,
                Changes = JsonSerializer.Serialize(document, _auditSerializerOptions)
            };
            _sphereContext.AsppAuditDocuments.Add(audit);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            // A failed audit write only returns false here; it does not undo the document
            // creation.
            _logger.LogWarning(e, "Ошибка добавления записи аудита при создании документа");
            return false;
        }
    }
}
