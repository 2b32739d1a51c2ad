using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

/// <summary>
/// Репозиторий для работы с документами.
/// </summary>
public partial class DocumentsRepository
{
    /// <summary>
    /// Получение актуальной версии документа.
    /// </summary>
    /// <param name="docUid">Идентификатор документа.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Актуальная версия документа.</returns>
    public async Task<DocDocumentVersionViewBase?> GetDocDocumentVersionViewBaseActualVersionByDocUidAsync(Guid docUid, CancellationToken ct = default)
    {
        try
        {
            // Only the row whose version equals the actual version is taken. Null comes back both
            // when no such row exists and when the query fails.
            var version = await _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                // Берем только актуальную версию указанного документа
                .Where(x => x.Uid == docUid && x.VersId == x.ActualVersionId)
                .FirstOrDefaultAsync(ct);

            return version;
        }
        catch(Exception ex)
        {
            // Ошибку пишем в логгер
            _logger.LogError(ex, $"Ошибка получения актуальной версии для документа {docUid}");

            // The caller cannot tell a failure from a missing document here; the log is the only
            // trace.
            return null;
        }
    }

    /// <summary>
    /// Получение числа актуальных версий документов области.
    /// </summary>
    /// <param name="domainUid">Идентификатор области.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Число актуальных версий документов области.</returns>
    public async Task<int?> GetDocDocumentVersionViewBaseActualVersionsByDomainUidCountAsync(Guid domainUid, CancellationToken ct = default)
    {
        try
        {
            // The join yields one row per area binding of a version. Counting distinct Id keeps a
            // version from being counted more than once.
            var count = await _sphereContext
                .DocDocumentVersionViewBase
                .AsNoTracking()
                .Join(_sphereContext.AppObjectDomain.AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                // Ищем версии конкретной области
                .Where(x => x.domain.DomainUid == domainUid &&
                            // Берем только актуальные версии
                            x.docVersion.VersId == x.docVersion.ActualVersionId)
                // Версии могут повторяться в разных областях.
                .Select(x => x.docVersion.Id)
                .Distinct()
                .CountAsync(ct);

            return count;
        }
        catch(Exception ex)
        {
            // Ошибку пишем в логгер
            _logger.LogError(ex, $"Ошибка получения числа актуальных версий для области {domainUid}");
            
            // Null signals a failure, so the caller can tell it apart from a real count of zero.
            return null;
        }
    }
    
    /// <summary>
    /// Получение списка актуальных версий документов области (с lazy-загрузкой).
    /// </summary>
    /// <param name="domainUid">Идентификатор области.</param>
    /// <param name="args">Параметры lazy-загрузки.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Список актуальных версий документов области (с lazy-загрузкой).</returns>
    public async Task<IEnumerable<DocDocumentVersionViewBase>?> GetDocDocumentVersionViewBaseActualVersionsByDomainUidLazyAsync(Guid domainUid, LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // Duplicates are removed before paging, so a page does not repeat a version and the
            // page size holds.
            var list = await _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                .Join(_sphereContext.AppObjectDomain.AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                // Ищем версии конкретной области
                .Where(x => x.domain.DomainUid == domainUid && 
                            // Берем только актуальные версии
                            x.docVersion.VersId == x.docVersion.ActualVersionId)
                // Выбираем только документы
                .Select(x => x.docVersion)
                // Версии могут повторяться в разных областях.
                .Distinct()
                .LazyLoadAsync(args, ct);

            return list;
        }
        catch(Exception ex)
        {
            // Ошибку пишем в логгер
            _logger.LogError(ex, $"Ошибка получения lazy списка актуальных версий для области {domainUid}");
            
            // Null signals a failure; an area with no documents gives an empty list instead.
            return null;
        }
    }
}
