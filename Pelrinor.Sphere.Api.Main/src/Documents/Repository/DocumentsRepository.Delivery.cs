/*
 * Reads the delivery rows stored under one document id from the shared context as an untracked
 * array. Any exception, including cancellation through the token, is logged with the id and turned
 * into null, so callers must tell null (failure) apart from an empty sequence (no rows).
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
        public async Task<IEnumerable<DocDocumentVersionDelivery>?> GetDeliveryOfOneVersionAsync(
            Guid docVersUid,
            CancellationToken ct = default)
        {
            try
            {
                var queryable = _sphereContext.DocDocumentVersionDelivery.AsNoTracking();
                var deliveryResult = await queryable
                    .Where(x => x.DocUid == docVersUid)
                    .ToArrayAsync(ct);
                return deliveryResult;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения способов доставки документа {docVersUid}");
                return null;
            }
        }
    }
}
