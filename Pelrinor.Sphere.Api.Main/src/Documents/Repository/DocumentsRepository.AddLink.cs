/*
 * Adds a parent-to-child document link and, when each document has an obligation, a matching
 * obligation link with the same link type. Both rows are saved by a single SaveChangesAsync call,
 * and the new link is then read back through its view model.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

/// <summary>
/// Репозиторий документов
/// </summary>
public partial class DocumentsRepository
{
    /// <summary>
    /// Добавление связи документов
    /// </summary>
    /// <param name="pDocUid"></param>
    /// <param name="cDocUid"></param>
    /// <param name="linkTypeId"></param>
    /// <param name="ct"></param>
    public async Task<DocDocumentDocumentLinkView?> AddDocumentDocumentLinkAsync(Guid pDocUid, Guid cDocUid, int linkTypeId, CancellationToken ct)
    {
        // Any exception, including cancellation, is logged and turned into a null result instead
        // of propagating.
        try
        {
            // Id stays unset until SaveChangesAsync assigns it, and the view read-back depends on
            // that value.
            var dbLink = new DocDocumentDocumentLink { PdocUid = pDocUid, CdocUid = cDocUid, LinkTypeId = linkTypeId, DateAdd = DateTime.Now };
            // вносим
            _sphereContext.DocDocumentDocumentLink.Add(dbLink);

            // вычисляем связь по обязательствам
            
            var pObl = await _sphereContext.OblObligation.AsNoTracking().Where(obl => obl.DocUid == pDocUid).Select(obl => new OblObligation{Uid = obl.Uid}).FirstOrDefaultAsync(ct);
            // Only Uid is projected, and with no ordering FirstOrDefaultAsync may return any one
            // obligation when a document has several.
            var cObl = await _sphereContext.OblObligation.AsNoTracking().Where(obl => obl.DocUid == cDocUid).Select(obl => new OblObligation{Uid = obl.Uid}).FirstOrDefaultAsync(ct);

            // If either document has no obligation, only the document link is written.
            if (pObl is not null && cObl is not null) _sphereContext.OblObligationObligationLink.Add(new OblObligationObligationLink() { PoblUid = pObl.Uid, CoblUid = cObl.Uid, LinkTypeId = linkTypeId });
            
            // Both pending inserts go through this one call, so the obligation link is never saved
            // without the document link.
            await _sphereContext.SaveChangesAsync(ct);

            // Модель представления
            return await _sphereContext.DocDocumentDocumentLinkView.AsNoTracking().Where(x => x.Id == dbLink.Id).FirstOrDefaultAsync();

        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления связи {linkTypeId} для документа ${pDocUid} с документом ${cDocUid}");
            // A null result also arises when the view holds no row for the new Id, so callers
            // cannot tell that case from an error.
            return null;
        }
    }
}
