/*
 * Reads and deletes a document's links to technical processes and components through the shared
 * database context. The read joins process rows to the document's link rows and builds results
 * from both. The deletes remove the matching link rows and save. Failures, including cancellation
 * (which surfaces as an exception), are logged and reported as null or false rather than thrown.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

/// <summary>
/// Репозиторий работы с данными для АСППТП
/// </summary>
public partial class AsppRepository
{
    /// <summary>
    /// Получить техпроцессы для документа
    /// </summary>
    /// <param name="docId">Id документа</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Техпроцессы</returns>
    public async Task<IEnumerable<AsppTechProcess>> GetDocProcesses(int docId, CancellationToken ct)
    {
        try
        {
            // The inner join keeps only processes with a link row for this document, and a process
            // linked twice appears twice. UnitCount comes from the link row, not the process.
            // ToArrayAsync runs the query inside the try, so database errors reach the catch.
            return (await _sphereContext.AsppProcesses
                    .AsNoTracking()
                    .Join(_sphereContext.AsppDocProcesses
                        .AsNoTracking(),
                        processes => processes.Id,
                        docProcesses => docProcesses.ProcessId,
                        (processes, docProcesses) => new
                        {
                            processes,
                            docProcesses
                        })
                        .Where(x => x.docProcesses.DocId == docId)
                    .Select(x => new AsppTechProcess()
                    {
                        Id = x.processes.Id,
                        Code = x.processes.Code,
                        Name = x.processes.Name,
                        Customizable = x.processes.Customizable,
                        Unit = new AsppUnit()
                        {
                            Id = x.processes.Unit.Id,
                            Code = x.processes.Unit.Code,
                            Name = x.processes.Unit.Name
                        },
                        UnitCount = x.docProcesses.ProcessUnitCount
                    })
                    .ToArrayAsync(ct));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка получения техпроцессов для документа {docId}");
            // Null marks a failure, while a document with no linked processes yields an empty
            // array, so callers can tell the two apart.
            return null;
        }
    }

    /// <summary>
    /// Удалить деталь
    /// </summary>
    /// <param name="docId">Id документа</param>
    /// <param name="componentId">Id детали</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Положительный результат операции или нет</returns>
    public async Task<bool> DeleteDocComponent(int docId, int componentId, CancellationToken ct)
    {
        try
        {
            // RemoveRange loads the matching link rows and marks them deleted. With no matches
            // nothing is marked.
            _sphereContext.AsppDocComponents
                .RemoveRange(_sphereContext.AsppDocComponents
                    .Where(x => x.DocId == docId && x.ComponentId == componentId));

            // SaveChangesAsync saves every pending change in the context, so the count can include
            // changes made elsewhere on the same context.
            var result = await _sphereContext.SaveChangesAsync(ct);

            // For example, two matching rows give 2 and return true, while no match gives 0 and
            // returns false, the same result as a failure.
            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка при удалении детали {componentId} для документа {docId}");
            return false;
        }
    }

    /// <summary>
    /// Удалить техпроцесс
    /// </summary>
    /// <param name="docId">Id документа</param>
    /// <param name="procId">Id техпроцесса</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Положительный результат операции или нет</returns>
    public async Task<bool> DeleteDocProcess(int docId, int procId, CancellationToken ct)
    {
        try
        {
            _sphereContext.AsppDocProcesses
                .RemoveRange(_sphereContext.AsppDocProcesses
                    .Where(x => x.DocId == docId && x.ProcessId == procId));

            // Same flow as the component delete, but for process links: pending changes are saved
            // and the affected-row count becomes the bool result.
            var result = await _sphereContext.SaveChangesAsync(ct);

            return result > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка при удалении техпроцесса {procId} для документа {docId}");
            return false;
        }
    }
}
