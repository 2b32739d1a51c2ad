using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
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
    
    /// <summary>
    /// Получение списка версий документов после фильтрации.
    /// </summary>
    /// <param name="filter">Фильтр.</param>
    /// <param name="userUid">Идентификатор пользователя, выполнившего запрос.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Список версий документов после фильтрации.</returns>
    public async Task<IEnumerable<DocDocumentVersionViewBase>?> GetDocDocumentVersionViewBaseFirstVersionsByFilterAsync(DocFilter filter, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            IQueryable<DocDocumentVersionViewBase> query = _sphereContext.DocDocumentVersionViewBase
                .AsNoTracking();
            
            // An empty filter list adds no condition; it does not mean "match nothing".
            if(filter.DomainUids.Any())
            {
                // A document counts as in an area if it is bound to the area directly or sits in a
                // collection of that area. Only collection objects of document type are taken. The
                // ids are loaded into an array first, so the main query receives them as a fixed
                // list for Contains.
                var docUids = await _sphereContext.AppObjectDomain.AsNoTracking()
                    .Where(x => filter.DomainUids.Contains(x.DomainUid.Value))
                    .Select(x => x.ObjectUid)
                    .Distinct()
                    .Union(_sphereContext.AppObjectCollection
                        .Where(x => filter.DomainUids.Contains(x.DomainUid.Value))
                        .SelectMany(c => c.Objects)
                        .Where(x => x.ObjectType == AppObjectTypeEnumeration.DocDocument)
                        .Select(x => x.ObjectUid)
                        .Distinct())
                    .ToArrayAsync(ct);
                
                query = query.Where(x => docUids.Contains(x.Uid));
            }

            // Each filter narrows the query further, so a document must match both the area list
            // and the area type list when both are given.
            if(filter.DomainTypeIds.Any())
            {
                var docUids = await _sphereContext.AppObjectDomain.AsNoTracking()
                    .Where(x => filter.DomainTypeIds.Contains(x.DomainTypeId.Value))
                    .Select(x => x.ObjectUid)
                    .Distinct()
                    .Union(_sphereContext.AppObjectCollection
                        .Where(x => filter.DomainTypeIds.Contains(x.DomainTypeId.Value))
                        .SelectMany(c => c.Objects)
                        .Where(x => x.ObjectType == AppObjectTypeEnumeration.DocDocument)
                        .Select(x => x.ObjectUid)
                        .Distinct())
                    .ToArrayAsync(ct);
                
                query = query.Where(x => docUids.Contains(x.Uid));
            }

            // Rows with no subject cannot match once subject ids are given.
            if(filter.DocumentSubjectIds.Any()) 
                query = query.Where(x => filter.DocumentSubjectIds.Contains(x.DocumentSubjectId.Value));

            if(filter.DocumentSeries.Any())
                query = query.Where(x => filter.DocumentSeries.Contains(x.Series));

            if(filter.InventoryNums.Any())
                query = query.Where(x => filter.InventoryNums.Contains(x.InventoryNum));

            if(filter.DocumentNums.Any())
                query = query.Where(x => filter.DocumentNums.Contains(x.DocNum));

            // Both date bounds are inclusive. A From value later than To gives an empty result.
            if(filter.CreateDateFrom.HasValue)
                query = query.Where(x => x.CreateDate >= filter.CreateDateFrom);

            if(filter.CreateDateTo.HasValue)
                query = query.Where(x => x.CreateDate <= filter.CreateDateTo);

            if(filter.DocumentDateFrom.HasValue)
                query = query.Where(x => x.DocDate >= filter.DocumentDateFrom);

            if(filter.DocumentDateTo.HasValue)
                query = query.Where(x => x.DocDate <= filter.DocumentDateTo);

            // A person matches if they hold any of the three responsible roles.
            if(filter.Persons.Any())
                query = query
                    .Where(x => filter.Persons.Contains(x.ResponsibleExecutor)
                                || filter.Persons.Contains(x.ResponsibleManager)
                                || filter.Persons.Contains(x.ResponsibleUnloader));

            // A place matches either the assigned storage place or the current one.
            if(filter.Places.Any())
                query = query.Where(x => filter.Places.Contains(x.PlacementPlace)
                                          || filter.Places.Contains(x.PlacementPlaceCurrent));

            // Sorting by Id keeps the order of the result the same between calls.
            query = query.OrderBy(x => x.Id);
            
            return await query.ToArrayAsync(ct);
        }
        catch(Exception ex)
        {
            // Ошибку пишем в логгер
            _logger.LogError(ex, "Ошибка получения количества прочитанных документов");

            return null;
        }
    }
    
    /// <summary>
    /// Получение списка связанных документов для  первой версии указанного документа.
    /// </summary>
    /// <param name="docUid">Идентификатор документа.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Список связанных документов для первой версии указанного документа.</returns>
    public async Task<IEnumerable<DocDocumentDocumentLinkView>> GetDocDocumentDocumentLinkViewsByDocUidAsync(Guid docUid, CancellationToken ct = default)
    {
        try
        {
            // The first version is the smallest VersId of the document. This call runs
            // synchronously, outside the token, so cancelling ct does not stop it. If it throws,
            // the method logs and returns an empty list.
            var firstVersionId = _sphereContext.DocDocumentVersionViewBase
                .Where(docVersion => docVersion.Uid == docUid)
                .Min(docVersion => docVersion.VersId);
            
            // Only links from that first version are returned, and deleted links are left out.
            return await _sphereContext.DocDocumentDocumentLinkView
                .AsNoTracking()
                .Where(docLink => docLink.Document1Uid == docUid && 
                                  docLink.Document1VersId == firstVersionId && 
                                  !docLink.IsDeleted)
                .ToArrayAsync(ct);
        }
        catch (Exception ex)
        {
            // Ошибку пишем в логгер
            _logger.LogError(ex, $"Ошибка получения связанных документов для первой версии указанного документа {docUid}");
            
            // On failure the caller gets an empty list, the same result as a document with no
            // links.
            return Enumerable.Empty<DocDocumentDocumentLinkView>();
        }
    }
}
