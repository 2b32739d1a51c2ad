/*
 * Wraps the shared EF Core context in four async document operations: linking a document to a
 * project, adding a delivery option to a document version, moving a document's domain link to
 * another domain, and reading a document's actual version. Each operation writes or reads through
 * _sphereContext and catches every exception. On failure it logs through _logger and returns null
 * or false, so callers see failure only through that return value and never through a thrown
 * exception.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Добавление документа к проекту
        /// </summary>
        /// <param name="docUid">Идентификатор документа</param>
        /// <param name="projUid">Идентификатор проекта</param>
        /// <returns>Версия связи документа с проектом</returns>
        public async Task<DocDocumentProjectView?> AddDocumentToProject(Guid docUid, Guid projUid, CancellationToken ct)
        {
            try
            {
                // The new link and the optional obligation link below are only staged here; both
                // are written by the single SaveChangesAsync call further down.
                var link = new DocDocumentProject
                {
                    DocUid = docUid,
                    ProUid = projUid,
                };
                _sphereContext.DocDocumentProject.Add(link);
                // Only the obligation's Uid is needed, so the query projects just that field. Only
                // the first matching obligation is linked to the project, even if the document has
                // several.
                var obl = await _sphereContext.OblObligation.AsNoTracking().Where(obl => obl.DocUid == docUid).
                    Select(obl => new OblObligation() { Uid = obl.Uid })
                    .FirstOrDefaultAsync(ct);
                // A document with no obligation still gets its project link; only the obligation
                // link is skipped.
                if(obl is not null)
                {
                    _sphereContext.OblObligationProject.Add(new OblObligationProject
                    {
                        ProjectUid = projUid,
                        ObligationUid = obl.Uid,
                    });
                }
                await _sphereContext.SaveChangesAsync(ct);
                // The view row is found by link.Id read after the save, so the caller receives the
                // view of the row just written rather than the entity that was built.
                return
                    await _sphereContext.DocDocumentProjectView.AsNoTracking().Where(x => x.Id == link.Id).
                    FirstOrDefaultAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка добавления связи документа ${docUid} с проектом ${projUid}");
                return null;
            }
        }

        /// <summary>
        /// Добавление варианта доставки документа
        /// </summary>
        /// <param name="delivery">Версия варианта доставки документа</param>
        /// <returns>Версия варианта доставки документа</returns>
        public async Task<DocDocumentVersionDelivery?> AddDocumentVersionDelivery(DocDocumentVersionDelivery delivery, CancellationToken ct)
        {
            try
            {
                // Id and DateAdd are reset, so values set by the caller are not inserted as given.
                // The same instance is returned after saving.
                delivery.Id = default;
                delivery.DateAdd = default;
                _sphereContext.DocDocumentVersionDelivery.Add(delivery);
                await _sphereContext.SaveChangesAsync(ct);
                return delivery;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка добавления способа доставки {delivery.Name} документу ${delivery.DocUid}");
                return null;
            }
        }

        /// <summary>
        /// Изменить зону действия документа
        /// </summary>
        /// <param name="docUid">Идентификатор документа</param>
        /// <param name="oldDomainUid">Идентификатор старой зоны действия документа</param>
        /// <param name="newDomainUid">Идентификатор новой зоны действия документа</param>
        /// <returns>Успешность операции</returns>
        public async Task<bool> ChangeDocumentDomain(Guid docUid, Guid oldDomainUid, Guid newDomainUid, CancellationToken ct)
        {
            try
            {
                // This query is tracked, unlike the others, so that SaveChangesAsync detects the
                // change to DomainUid.
                var link = await _sphereContext.AppObjectDomain.Where(x => x.ObjectUid == docUid && x.DomainUid == oldDomainUid).FirstOrDefaultAsync(ct);
                if(link is not null)
                {
                    link.DomainUid = newDomainUid;
                    await _sphereContext.SaveChangesAsync(ct);
                }
                // True is also returned when no link to oldDomainUid exists and nothing was
                // changed.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка изменения области {oldDomainUid} документа {docUid} на область {newDomainUid}");
                return false;
            }
        }

        /// <summary>
        /// Получение актуальной версии документа
        /// </summary>
        /// <param name="docId">Идентификатор документа</param>
        /// <returns>Актуальная версия документа или null</returns>
        public async Task<DocDocumentVersionViewBase?> GetActualVersion(int docId, CancellationToken ct)
        {
            try
            {
                // The row counts as the actual version only when its VersId equals its
                // ActualVersionId; null means there is no such row, or an error was logged.
                return await _sphereContext.DocDocumentVersionViewBase.AsNoTracking()
                    .Where(x => x.Id == docId && x.VersId == x.ActualVersionId)
                    .FirstOrDefaultAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения актуальной версии для документа {docId}");
                return null;
            }
        }
    }
}
