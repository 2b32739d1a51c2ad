/*
 * Reads the version rows of one document from the version view without change tracking. One method
 * returns the matching rows and two return only their count, one keyed on the Uid column and one
 * on the integer Id column. Each query is built and run in a single call, and each method logs any
 * exception with its key and returns null instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    public partial class DocumentsRepository
    {
        /// <inheritdoc />
        public virtual async Task<IEnumerable<DocDocumentVersionViewBase>?> GetDocumentsVersionsVeiwAsync(
            Guid docUid, CancellationToken ct = default)
        {
            try
            {
                var queryable = _sphereContext.DocDocumentVersionViewBase.AsNoTracking();
                // This filters on Uid, the same column GetVersionsCountAsync uses, so for the same
                // key that count equals this array's length when the data does not change between
                // the two calls.
                var versions = await queryable
                    .Where(x => x.Uid == docUid)
                    .ToArrayAsync(ct);

                return versions;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка версий для документа {docUid}");
                return null;
            }
        }

        public virtual async Task<int?> GetVersionsCountAsync(
            Guid docUid,
            CancellationToken ct = default)
        {
            try
            {
                var queryable = _sphereContext.DocDocumentVersionViewBase.AsNoTracking();
                // CountAsync runs the count on the server, so no rows are loaded; a key with no
                // versions yields 0, while null means the query failed.
                var count = await queryable
                    .Where(docVersion => docVersion.Uid == docUid)
                    .CountAsync(ct);

                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения количества версий для документа {docUid}");
                return null;
            }
        }

        public async Task<int?> GetVersionsCountByRegidAsync(
            int docId,
            CancellationToken ct = default)
        {
            try
            {
                var queryable = _sphereContext.DocDocumentVersionViewBase.AsNoTracking();
                // This is keyed on the integer Id rather than the Uid, so it can reach the same
                // rows as GetVersionsCountAsync through the other key.
                var count = await queryable
                    .Where(docVersion => docVersion.Id == docId)
                    .CountAsync(ct);

                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения количества версий для документа {docId}");
                return null;
            }
        }
    }
}
