/*
 * Saves an edited document and brings its process, custom-material and component rows in line with
 * the lists it carries, all inside one database transaction. The document row is written first.
 * Then each list that is not null is handled in the same way: stored rows missing from the list
 * are deleted, and each listed item either updates its stored count or gets a new row. Any
 * exception rolls back every stage and yields null. After a commit the document is read back
 * through GetDocumentAsync.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Logging.RabbitMq;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

public partial class AsppRepository
{
    /// <summary>
    /// The catch-all handler below turns every failure into a rollback and a null result, which is
    /// what this suppression covers.
    /// </summary>
    [SuppressMessage("Design", "CA1031:Обнаруживать неперехватываемые исключения")]
    public async Task<AsppDocument?> UpdateDocumentAsync(AsppDocument document, CancellationToken ct)
    {
        // A null number stays null; otherwise the stored value has no surrounding spaces.
        document.Number = document.Number?.Trim();
        // Every SaveChangesAsync below runs inside this transaction, so a failure in a later stage
        // also undoes the document update and earlier row changes.
        using (var transaction = _sphereContext.Database.BeginTransaction())
        {
            try
            {
                var dbDoc = (AsppDocs) document;
                dbDoc.Order = null; // To prevent deep copy from Order to Doc

                // Update attaches the converted entity and marks it modified, so all of its
                // columns are written, not only the changed ones.
                _sphereContext.AsppDocs.Update(dbDoc);
                await _sphereContext.SaveChangesAsync(ct);

                // A null list leaves the stored process and material rows untouched, while an
                // empty list deletes every one of them for this document.
                if (document.Processes is not null)
                {
                    // Only the process ids are compared here; the custom-material rows of removed
                    // processes go with them, and dropped materials are removed in the loop below.
                    var existsProcesses = document.Processes.Select(x => x.Id);
                    
                    // Example: stored processes 1, 2 and 3 with a document listing 2 and 4 deletes
                    // rows 1 and 3; the loop then updates 2 and adds 4.
                    _sphereContext.AsppDocProcesses.RemoveRange(_sphereContext.AsppDocProcesses
                                                                              .Where(x => x.DocId == dbDoc.Id
                                                                                       && !existsProcesses.Contains(x.ProcessId)));

                    // Custom materials of the dropped processes are deleted here explicitly, using
                    // the same id filter as the process rows.
                    _sphereContext.AsppDocCustomMaterials.RemoveRange(_sphereContext.AsppDocCustomMaterials
                                                                                    .Where(x => x.DocId == dbDoc.Id
                                                                                             && !existsProcesses.Contains(x.ProcessId)));

                    // Flushes these deletions before the loop queries and inserts rows.
                    await _sphereContext.SaveChangesAsync(ct);
                    
                    foreach (var process in document.Processes)
                    {
                        // One query per listed process; a found row is tracked, so the count
                        // change is written by the save after the loop.
                        var dbProcess = await _sphereContext.AsppDocProcesses
                                                            .Where(x => x.DocId == dbDoc.Id
                                                                     && x.ProcessId == process.Id)
                                                            .FirstOrDefaultAsync(ct);

                        if (dbProcess is not null)
                            dbProcess.ProcessUnitCount = process.UnitCount ?? 0;
                        else
                            _sphereContext.AsppDocProcesses.Add(new AsppDocProcesses
                            {
                                DocId            = dbDoc.Id,
                                ProcessId        = process.Id,
                                ProcessUnitCount = process.UnitCount ?? 0
                            });

                        // For non-customizable processes, or a null materials list, the stored
                        // custom materials of that process are kept as they are.
                        if (process.Customizable is not true || process.Materials is null)
                            continue;

                        var existsMaterials = process.Materials.Select(x => x.Id);

                        // Only materials of this process that are missing from its list are
                        // removed; rows of other processes are not affected.
                        _sphereContext.AsppDocCustomMaterials.RemoveRange(_sphereContext.AsppDocCustomMaterials
                                                                                        .Where(x => x.DocId     == dbDoc.Id
                                                                                                 && x.ProcessId == process.Id
                                                                                                 && !existsMaterials.Contains(x.MaterialId)));

                        foreach (var material in process.Materials)
                        {
                            var dbMaterial = await _sphereContext.AsppDocCustomMaterials
                                                                 .Where(x => x.DocId       == dbDoc.Id
                                                                          && x.ProcessId   == process.Id
                                                                          && x.MaterialId  == material.Id)
                                                                 .FirstOrDefaultAsync(ct);

                            if (dbMaterial is not null)
                                dbMaterial.MaterialUnitCount = material.UnitCount ?? 0;
                            else
                                _sphereContext.AsppDocCustomMaterials.Add(new AsppDocCustomMaterials
                                {
                                    DocId             = dbDoc.Id,
                                    ProcessId         = process.Id,
                                    MaterialId        = material.Id,
                                    MaterialUnitCount = material.UnitCount ?? 0
                                });
                        }
                    }

                    // Writes all process and material updates and inserts in a single save.
                    await _sphereContext.SaveChangesAsync(ct);
                }

                if (document.Components is not null)
                {
                    // Same null versus empty rule as for processes: null skips components, empty
                    // deletes them all.
                    var existsComponents = document.Components.Select(x => x.Id);
                    
                    _sphereContext.AsppDocComponents.RemoveRange(_sphereContext.AsppDocComponents
                                                                               .Where(x => x.DocId == dbDoc.Id
                                                                                        && !existsComponents.Contains(x.ComponentId)));

                    await _sphereContext.SaveChangesAsync(ct);
                    
                    foreach (var component in document.Components)
                    {
                        var dbComponent = await _sphereContext.AsppDocComponents
                                                              .Where(x => x.DocId       == dbDoc.Id
                                                                       && x.ComponentId == component.Id)
                                                              .FirstOrDefaultAsync(ct);

                        if (dbComponent is not null)
                            dbComponent.ComponentUnitCount = component.UnitCount ?? 0;
                        else
                            _sphereContext.AsppDocComponents.Add(new AsppDocComponents
                            {
                                DocId              = dbDoc.Id,
                                ComponentId        = component.Id,
                                ComponentUnitCount = component.UnitCount ?? 0
                            });
                    }

                    await _sphereContext.SaveChangesAsync(ct);
                }

                // The document is rebuilt from the saved entity, so the Id used for the final read
                // is the one on the stored row.
                document = (AsppDocument) dbDoc;
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // The trimmed number identifies the document in the log.
                _logger.LogError(ex, $"Ошибка транзакции при обновлении документа {document.Number}");

                // Callers get null for any failure, including cancellation, and nothing is changed
                // in the database.
                return null;
            }
        }

        // The re-read takes CancellationToken.None, so it still runs if cancellation is requested
        // after the commit.
        return await GetDocumentAsync(document.Id, CancellationToken.None);
    }
}
