/*
 * Takes a document version out of publication and returns its refreshed view row. The parent
 * document id is found through the version view, the document's ready flag is cleared, and the
 * version is updated through an attached stub so only the publisher, publish date and ready
 * columns are written. After one save, both entities are detached, the actions service rebuilds
 * and closes the version's actions, and a letter goes out for each remaining action. Null comes
 * back for a missing publisher, an unknown version or any caught exception.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

public partial class DocumentsRepository
{
    public async Task<DocDocumentVersionViewBase?> UnpublishDocument(
        int docVersionId,
        SecUser? publisher,
        CancellationToken ct)
    {
        try
        {
            if (publisher is null)
            {
                return null;
            }

            // The view's Id is nullable, so FirstOrDefaultAsync yields null when no row matches
            // the version id.
            var docId = await this._sphereContext.DocDocumentVersionViewBase
                .AsNoTracking()
                .Where(x => x.VersId == docVersionId)
                .Select(x => x.Id)
                .FirstOrDefaultAsync(ct);

            if (!docId.HasValue)
            {
                this._logger.LogInformation("Попытка снятия с публикации несуществующего документа");
                return null;
            }

            // FirstAsync throws if the document row is gone; the catch block then logs it and
            // returns null.
            DocDocument doc = await this._sphereContext.DocDocument
                .Where(x => x.Id == docId.Value)
                .FirstAsync(ct);
            doc.IsReady = false;

            //версия
            DocDocumentVersion docVersion = new DocDocumentVersion()
            {
                Id = docVersionId
            };
            // Attaching a stub that holds only Id means SaveChanges writes just the properties
            // marked modified below, without loading the version row.
            this._sphereContext.DocDocumentVersion.Attach(docVersion);

            //Требуется наличие издателя как минимум в документах, созданных до 26.05.2023
            docVersion.PublisherUid = publisher.Uid;
            this._sphereContext.Entry(docVersion).Property(x => x.PublisherUid).IsModified = true;
            docVersion.PublisherTxt = publisher.Displaytxt;
            this._sphereContext.Entry(docVersion).Property(x => x.PublisherTxt).IsModified = true;
            docVersion.DatePublished = null;
            this._sphereContext.Entry(docVersion).Property(x => x.DatePublished).IsModified = true;
            docVersion.IsReady = false;
            this._sphereContext.Entry(docVersion).Property(x => x.IsReady).IsModified = true;

            // A single save commits both the tracked document change and the version change.
            await this._sphereContext.SaveChangesAsync(ct);

            // Detaching keeps these tracked instances out of the context's later queries and
            // calls.
            this._sphereContext.Entry(doc!).State = EntityState.Detached;
            this._sphereContext.Entry(docVersion).State = EntityState.Detached;

            //бизнес-процесс
            await this._actionsService.CreateActionsForDocFromRoles(docVersion.Id, CancellationToken.None);

            //закрытие и удаление действий документов в очереди для новой версии
            await this._actionsService.UnPublishedDocumentUpdateActions(
                docVersion.Id,
                publisher.Uid,
                CancellationToken.None);

            // The view is re-read after the actions are updated, so the returned row reflects the
            // unpublished state.
            DocDocumentVersionViewBase? document = await this._sphereContext.DocDocumentVersionViewBase
                .Where(x => x.VersId == docVersionId)
                .FirstAsync(CancellationToken.None);

            IEnumerable<DocVersionActionView>? actions =
                await this._actionsService.GetActions(docVersionId, CancellationToken.None);

            if (actions is not null)
            {
                foreach (DocVersionActionView action in actions)
                {
                    // GetValueOrDefault passes the type's default value in place of a null id. A
                    // failed send is only logged and does not stop the loop.
                    bool sended = await this._notificationsService.UnPublishLetterNotification(
                        action.InitiatorUid.GetValueOrDefault(),
                        action.ResponsibleUid.GetValueOrDefault(),
                        action.Uid.GetValueOrDefault(),
                        action.Name,
                        document.Name,
                        document.TypeId,
                        document.SubtypeId,
                        CancellationToken.None);

                    if (!sended)
                    {
                        this._logger.LogWarning(
                            $"Не удалось оповестить ответственного {action.ResponsibleName} о новом поручении при публикации документа {doc.Name}");
                    }
                }
            }

            return document;
        }
        catch (Exception e)
        {
            // Any failure, including cancellation through ct, ends here, even after changes have
            // already been saved.
            this._logger.LogError(e, $"Ошибка снятия с публикации версии документа {docVersionId}");
            return null;
        }
    }
}
