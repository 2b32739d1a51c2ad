/*
 * Reads action records from the DocVersionActionView set of the database context, either a single
 * one by its id or all of them for one document version. Both queries run without change tracking,
 * and both catch any exception, log it and return null instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Logging;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

/// <summary>
/// Репозиторий поручений
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
    /// <summary>
    ///   Получает поручение по идентификатору поручения
    /// </summary>
    /// <param name="actionId">Идентификатор поручения</param>
    /// <param name="ct">Токен отмены</param>
    /// <returns>Поручение</returns>
    [ItemCanBeNull]
    public async Task<DocVersionActionView?> Get(int actionId, CancellationToken ct)
    {
        try
        {
            // FirstOrDefaultAsync yields null when no row has this id, so a null result means
            // either "not found" or a logged failure.
            var res = await _sphereContext
                         .DocVersionActionView
                         .AsNoTracking()
                         .Where(x => x.Id == actionId)
                         .FirstOrDefaultAsync(ct);
            return res;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка поручений для документа {actionId}");
            // A cancelled ct also ends up here, because OperationCanceledException is an
            // Exception; it is logged and returned as null rather than propagated.
            return null;
        }
    }

    /// <summary>
    ///   Получает список поручений по идентификатору версии документа
    /// </summary>
    /// <param name="docVersId">Идентификатор версии документа</param>
    /// <returns>Список поручений</returns>
    [ItemCanBeNull]
    [LogAsync(LogMode.None)]
    public async Task<IEnumerable<DocVersionActionView>?> GetByDocVerId (int docVersId, CancellationToken ct)
    {
        try
        {
            // ToArrayAsync loads every matching row. No match gives an empty array, which callers
            // can tell apart from the null returned on failure.
            var res = await _sphereContext
                        .DocVersionActionView
                        .AsNoTracking()
                        .Where(x => x.DocVersionId == docVersId)
                        .ToArrayAsync(ct);
            return res;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка поручений для документа {docVersId}");
            return null;
        }
    }
}
