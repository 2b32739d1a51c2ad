/*
 * Reads Aspp documents and their components from the database context as read-only projections.
 * Two GetDocumentAsync overloads find one document, either by order id with a case-insensitive
 * number match or by document id. Each fills in only the document's id, number, creation date and
 * its order's id and number. GetDocComponents joins component rows to document-component link rows
 * to list one document's components with their unit and per-document count. Every query uses
 * AsNoTracking, and every method logs an exception through the shared logger and returns null
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Aspp;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Aspp.Repository;

/// <summary>
/// Репозиторий данных для Aspp задач
/// </summary>
public partial class AsppRepository
{
    #region ПУБЛИЧНЫЕ МЕТОДЫ

    /// <summary>
    /// Получить документ по Id заказа и номеру документа
    /// </summary>
    /// <param name="orderId">Id заказа</param>
    /// <param name="documentNumber">Номер документа</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Документ</returns>
    public async Task<AsppDocument?> GetDocumentAsync(
        int orderId,
        string documentNumber,
        CancellationToken ct)
    {
        // Trimming runs before the try block, so the trimmed value is what gets matched and
        // logged, e.g. " A-15 " becomes "A-15".
        documentNumber = documentNumber.Trim();
        // catch (Exception) also catches OperationCanceledException raised through ct, so a
        // cancelled lookup is logged as an error and yields null, the same result as "not found".
        try
        {
            // ILike is a PostgreSQL case-insensitive pattern match, so "a-15" matches "A-15", and
            // % or _ inside documentNumber act as wildcards. With no ordering, which of several
            // matching rows comes first is left to the database.
            return await _sphereContext
                .AsppDocs
                .AsNoTracking()
                .Where(document => document.OrderId == orderId
                                   && EF.Functions.ILike(document.Number, documentNumber))
                .Select(document => new AsppDocument
                {
                    Id = document.Id,
                    Number = document.Number,
                    DateCreate = document.DateCreate,
                    Order = new AsppOrder
                    {
                        Id = document.Order.Id,
                        Number = document.Order.Number
                    }
                })
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения документа для заказа {OrderId} (\"{DocumentNumber}\")",
                orderId, documentNumber);
            return null;
        }
    }

    /// <summary>
    /// Получить документ по Id документа
    /// </summary>
    /// <param name="docId">Id документа</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Документ</returns>
    public async Task<AsppDocument?> GetDocumentAsync(
        int docId,
        CancellationToken ct)
    {
        try
        {
            // The Order projection reads through the navigation property, which EF translates into
            // a join rather than loading the full order.
            return await _sphereContext
                .AsppDocs
                .AsNoTracking()
                .Where(document => document.Id == docId)
                .Select(document => new AsppDocument
                {
                    Id = document.Id,
                    Number = document.Number,
                    DateCreate = document.DateCreate,
                    Order = new AsppOrder
                    {
                        Id = document.Order.Id,
                        Number = document.Order.Number
                    }
                })
                .FirstOrDefaultAsync(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения документа {DocId}", docId);
            return null;
        }
    }

    /// <summary>
    /// Получить детали документа по его Id
    /// </summary>
    /// <param name="docId">Id документа</param>
    /// <param name="ct">Токен отмены операции</param>
    /// <returns>Детали документа</returns>
    public async Task<IEnumerable<AsppComponent>?> GetDocComponents(
        int docId,
        CancellationToken ct)
    {
        try
        {
            // Inner join: link rows with no matching component are dropped, and a component linked
            // twice to the same document appears twice.
            return await _sphereContext
                .AsppComponents
                .AsNoTracking()
                .Join(_sphereContext.AsppDocComponents
                        .AsNoTracking(),
                    components => components.Id,
                    docComponents => docComponents.ComponentId,
                    (components, docComponents) => new
                    {
                        components,
                        docComponents
                    })
                .Where(_ => _.docComponents.DocId == docId)
                .Select(_ => new AsppComponent
                    {
                        Id = _.components.Id,
                        Code = _.components.Code,
                        Name = _.components.Name,
                        Unit = new AsppUnit
                        {
                            Id = _.components.Unit.Id,
                            Code = _.components.Unit.Code,
                            Name = _.components.Unit.Name
                        },
                        UnitCount = _.docComponents.ComponentUnitCount
                    })
                .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            // Null here signals an error, because a document with no links yields an empty array,
            // not null.
            _logger.LogError(ex, "Ошибка получения деталей для документа {DocId}", docId);
            return null;
        }
    }

    #endregion
}
