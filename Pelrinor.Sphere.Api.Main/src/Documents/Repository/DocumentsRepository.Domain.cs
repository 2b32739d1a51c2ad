/*
 * Pages through the versions of all documents owned by one domain, matched by DocUidOwner in the
 * version view and read untracked. Filtering, ordering, skipping and taking all run on the server.
 * Any failure is logged with the domain id and yields null rather than an exception.
 */
using Pelrinor.Sphere.Api.Data.DataContext;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Service.Common;
using Pelrinor.Sphere.Api.Main.Services.Documents.SphereContext;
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
        public async Task<IEnumerable<DocDocumentVersionViewBase>?> GetDomainDocumentsVersionsVeiwAsync(
            Guid domainUid, int limit, int offset, CancellationToken ct = default)
        {
            try
            {
                // Pages are cut on the server in version order. For example, offset 20 and limit 10
                // skip the first 20 matching rows and return at most the next 10.
                var queryable = _sphereContext.DocDocumentVersionViewBase.AsNoTracking();
                // Ordering by VersId before Skip and Take keeps page boundaries stable between
                // calls; without it the database may return rows in any order, so pages could
                // overlap or miss rows.
                var versions = await queryable
                    .Where(x => x.DocUidOwner == domainUid)
                    .OrderBy(x => x.VersId)
                    .Skip(offset)
                    .Take(limit)
                    .ToArrayAsync();

                return versions;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения списка версий для документов домена {domainUid}");
                return null;
            }
        }
    }
}
