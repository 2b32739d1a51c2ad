/*
 * Returns the current versions of all documents linked to one domain, optionally paged
 * newest-first. It builds a single untracked query, runs it once, and returns an array; any
 * failure, including cancellation, is logged and turned into null.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    // Репозиторий документов
    /// <inheritdoc cref="IDocumentsRepository"/>
    public partial class DocumentsRepository
    {
        /// <inheritdoc/>
        public async Task<IEnumerable<DocDocumentVersionViewBase>> GetActualVersionListRestrictedByDomain(Guid domainUid, int limit = 0, int offset = 0,
            CancellationToken ct = default)
        {
            try
            {
                // The join can yield several rows for one version, so Distinct keeps each version
                // once.
                var query = _sphereContext.DocDocumentVersionViewBase
                                                    .AsNoTracking()
                                                    .Join(_sphereContext.AppObjectDomain
                                                        .AsNoTracking(), docVersion => docVersion.Uid, domain => domain.ObjectUid, (docVersion, domain) => new { docVersion, domain })
                                                    .Where(pair => pair.domain.DomainUid == domainUid && pair.docVersion.VersId == pair.docVersion.ActualVersionId)
                                                    .Select(pair => pair.docVersion)
                                                    .Distinct();

                // Paging applies only when limit > 0; for example limit 10, offset 20 returns
                // items 21–30 by DateCreate descending. With limit 0, offset is ignored and no
                // order is set.
                query = limit > 0
                    ? offset > 0
                        ? query.OrderByDescending(x => x.DateCreate).Skip(offset).Take(limit)
                        : query.OrderByDescending(x => x.DateCreate).Take(limit)
                    : query;

                var result = await query.ToArrayAsync(ct);

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка актуальных версий для области {domainUid}");
                // Callers must tell null (failure) apart from an empty array (no matches).
                return null;
            }
        }
    }
}
