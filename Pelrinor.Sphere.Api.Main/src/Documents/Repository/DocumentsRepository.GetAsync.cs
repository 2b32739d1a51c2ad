/*
 * Read-only queries over the document version view, the document link view and the favourites
 * table, all run with AsNoTracking through the class's _sphereContext. Every method wraps its
 * query in a catch-all that logs through _logger and returns null. Callers therefore get null on
 * any failure and an empty collection or null entity when nothing matches. Cancellation surfaces
 * as null too, because OperationCanceledException is an Exception and is caught like any other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    public partial class DocumentsRepository
    {

        /// <summary>
        /// Which rows come back, and in what order or slice, is decided entirely by the
        /// LazyLoadAsync extension from args.
        /// </summary>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetDocumentsAsync(
            LazyLoadArgs args,
            CancellationToken ct = default)
        {
            try
            {
                return await _sphereContext.DocDocumentVersionViewBase
                    .AsNoTracking()
                    .LazyLoadAsync(args, ct);
            }
            catch (Exception e)
            {
                // Returning null instead of an empty sequence lets a caller tell a failed or
                // cancelled query apart from a filter that matched nothing.
                _logger.LogError(e, "Ошибка получения списка документов по фильтру");
                return null;
            }
        }
        public async Task<IEnumerable<DocDocumentDocumentLinkView>> GetDocumentLinksAsync(Guid docUid,
            CancellationToken ct = default)
        {
            try
            {
                // Matching docUid against both PdocUid and CdocUid returns the document's links
                // from either side of the relation.
                return await _sphereContext.DocDocumentDocumentLinkView
                    .AsNoTracking()
                    .Where(x => x.PdocUid == docUid || x.CdocUid == docUid)
                    .ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка связей с документами для документа ${docUid}");
                return null;
            }
        }

        /// <summary>
        /// Picks the document's actual version (ActualVersionId) among rows whose Uid equals docUid;
        /// returns null when the document has no such row.
        /// </summary>
        public async Task<DocDocumentVersionViewBase> GetActualVersionAsync(
            Guid docUid, 
            CancellationToken ct = default)
        {
            try
            {
                // FirstOrDefaultAsync returns one row even if several satisfy the condition, and
                // null when none does.
                return await _sphereContext.DocDocumentVersionViewBase
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Uid == docUid && x.VersId == x.ActualVersionId, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения актуальной версии для документа {docUid}");
                return null;
            }
        }

        public async Task<DocDocumentVersionViewBase> GetVersionByIdAsync(
            int docId, 
            CancellationToken ct = default)
        {
            try
            {
                // LastOrDefault only has a defined meaning after OrderBy, so this returns the row
                // with the latest VersDateCreate for that Id. For example, rows created on days 1
                // and 3 yield the day-3 row.
                return await _sphereContext.DocDocumentVersionViewBase
                    .AsNoTracking()
                    .OrderBy(x => x.VersDateCreate)
                    .LastOrDefaultAsync(x => x.Id == docId, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения версии {docId}");
                return null;
            }
        }

        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetFavouritesAsync(Guid userUid, 
            CancellationToken ct = default)
        {
            try
            {
                // uids is not executed here. It stays an IQueryable and is composed into the next
                // query as a subquery, so both steps run in a single database call. Rows with a
                // null ObjUid are excluded before Contains is applied.
                var uids = _sphereContext.Favourites
                    .AsNoTracking()
                    .Where(x => x.UserUid == userUid
                                && (x.ObjType == 1 || x.ObjType == 2)
                                && x.ObjUid != null)
                    .Select(x => x.ObjUid);

                // Filtering on VersId == ActualVersionId keeps only actual-version rows of the
                // favourited documents.
                return await _sphereContext.DocDocumentVersionViewBase
                    .AsNoTracking()
                    .Where(x => uids.Contains(x.Uid) && x.VersId == x.ActualVersionId)
                    .ToArrayAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка избранных документов для пользователя {userUid}");
                return null;
            }
        }
        public async Task<int?> GetCountTasksAsync(DocFilter request, CancellationToken ct = default)
        {
            try
            {
                return await _sphereContext.DocDocumentVersionViewBase.AsNoTracking().CountAsync(ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения количества задач");
                return null;
            }
        }
        public async Task<int?> GetCountTasksOldAsync(LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                // Counting is delegated to LazyGetCountAsync with the same args type used by
                // GetDocumentsAsync.
                return await _sphereContext.DocDocumentVersionViewBase.LazyGetCountAsync(args, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения количества задач");
                return null;
            }
        }

    }
}
