using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    /// <summary>
    /// Реализация репозитория для документов
    /// </summary>
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Удалить связь типа
        /// </summary>
        public async Task<bool> RemoveReplaceDocRelationByLinkType(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
        {
            try
            {
                // RemoveRange runs this query and marks the found rows deleted; no match leaves
                // nothing to delete.
                _sphereContext.DocDocumentDocumentLink.RemoveRange(
                    _sphereContext.DocDocumentDocumentLink.Where(x =>
                        x.PdocUid == pDocUid && x.CdocUid == cDocUid &&
                        x.LinkTypeId == linkTypeId));

                // Only one obligation per document is looked up, and only its Uid is read, without
                // tracking, to build the link filter.
                var pObl = await _sphereContext.OblObligation.AsNoTracking()
                    .Where(obl => obl.DocUid == pDocUid)
                    .Select(obl => new OblObligation { Uid = obl.Uid }).FirstOrDefaultAsync(ct);
                var cObl = await _sphereContext.OblObligation.AsNoTracking()
                    .Where(obl => obl.DocUid == cDocUid)
                    .Select(obl => new OblObligation { Uid = obl.Uid }).FirstOrDefaultAsync(ct);

                // If either document has no obligation, only the document link is removed and the
                // call still reports success.
                if (pObl is not null && cObl is not null)
                {
                    _sphereContext.OblObligationObligationLink.RemoveRange(
                        _sphereContext.OblObligationObligationLink.Where(x =>
                            x.PoblUid == pObl.Uid && x.CoblUid == cObl.Uid && x.LinkTypeId == linkTypeId));
                }

                // Nothing is deleted until this save, so both link sets go in one call and neither
                // removal is written if the save throws.
                await _sphereContext.SaveChangesAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e,
                    $"Ошибка удаления связи {linkTypeId} для документа ${pDocUid} с документом ${cDocUid}");
                // Every exception, cancellation included, ends here as false after logging.
                return false;
            }
        }

        /// <summary>
        /// Удалить документ
        /// </summary>
        public async Task<bool> RemoveDocument(int docId, CancellationToken ct)
        {
            try
            {
                // Versions are loaded with the document so that they are removed in the same save. A
                // missing document returns false and nothing is deleted.
                var document = await _sphereContext.DocDocument
                    .Include(x => x.DocDocumentVersion)
                    .FirstOrDefaultAsync(x => x.Id == docId, ct);
                if (document == null)
                    return false;
                // The document points at its actual version and the versions at the document, so the
                // link to the actual version is cleared first, in the same transaction.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
                document.ActualVersionId = null;
                await _sphereContext.SaveChangesAsync(ct);
                _sphereContext.DocDocumentVersion.RemoveRange(document.DocDocumentVersion);
                _sphereContext.DocDocument.Remove(document);
                await _sphereContext.SaveChangesAsync(ct);
                await transaction.CommitAsync(ct);
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка удаления документа {docId}");
                return false;
            }
        }
    }
}
