/*
 * Publishes a document version: it marks the version and its parent document ready, records the
 * publisher and publication time, and builds the version's follow-up actions. Unless the call is
 * silent, it then notifies each action's responsible user. The version is updated through a
 * key-only stub, so only flagged columns are written. Both entities are detached after saving,
 * before the action service runs. Any exception is logged and turned into a null result.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Публикация документа по Id версии документа, с опциональной установкой даты публикции
        /// </summary>
        /// <param name="docVersionId">Версия полученного документа вышестоящей организации</param>
        /// <param name="publishDate">Дата публикации документа (с целью установки даты публикации документа вручную, допустима только для администраторов)</param>
        /// <param name="publisher">Пользователь, опубликовавший документ</param>
        /// <param name="silent">Тихая публикация без оповещения ответственных лиц</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Опубликованная версия документа</returns>
        public async Task<DocDocumentVersionViewBase> Publish(int docVersionId, SecUser publisher, DateTime? publishDate, bool silent, CancellationToken ct)
        {
            try
            {
                // Only a silent publication may proceed without a publisher; any other call
                // without one returns null.
                if (publisher is null && !silent)
                {
                    return default;
                }

                // Because the selected Id is lifted to int?, FirstOrDefaultAsync yields null when
                // no row matches, so a missing version is told apart from an Id of 0.
                int? docId = await _sphereContext.DocDocumentVersionViewBase.AsNoTracking().Where(x => x.VersId == docVersionId).Select(x => x.Id).FirstOrDefaultAsync(ct);

                if (docId is null)
                {
                    _logger.LogInformation("Попытка публикации несуществующей версии");
                    return default;
                }

                // This document is tracked, so the IsReady change is saved. First throws if the
                // row is absent, and the catch below handles that.
                DocDocument doc = _sphereContext.DocDocument.First(x => x.Id == docId.Value);
                doc.IsReady = true;
                DocDocumentVersion docVersion = new() { Id = docVersionId };

                // The attached stub starts Unchanged. Only properties explicitly flagged
                // IsModified end up in the UPDATE, and the version's other columns keep their
                // stored values.
                _sphereContext.DocDocumentVersion.Attach(docVersion);
                if (publisher is not null)
                {
                    docVersion.PublisherUid = publisher.Uid;
                    _sphereContext.Entry(docVersion).Property(x => x.PublisherUid).IsModified = true;
                    docVersion.PublisherTxt = publisher.Displaytxt;
                    _sphereContext.Entry(docVersion).Property(x => x.PublisherTxt).IsModified = true;
                }
                // A date at midnight is treated as date-only and gets the current time of day
                // added. For example, 00:00 with the clock at 14:30 becomes that day at 14:30. Any
                // other time is kept, and null passes through to the next line.
                publishDate = publishDate?.TimeOfDay == TimeSpan.Zero ? publishDate.Value.Add(DateTime.Now.TimeOfDay) : publishDate;
                publishDate ??= DateTime.Now;
                docVersion.DatePublished = publishDate;
                _sphereContext.Entry(docVersion).Property(x => x.DatePublished).IsModified = true;
                docVersion.IsReady = true;
                _sphereContext.Entry(docVersion).Property(x => x.IsReady).IsModified = true;

                await _sphereContext.SaveChangesAsync(ct);

                // Detaching happens after the save, so both objects keep their values in memory.
                // The doc's Name and TypeId are still read later.
                _sphereContext.Entry(doc).State = EntityState.Detached;
                _sphereContext.Entry(docVersion).State = EntityState.Detached;
                // Actions are created first; the next call then updates them using the final
                // publication date.
                await _actionsService.CreateActionsForDocFromRoles(docVersionId);

                await _actionsService.PublishedDocumentUpdateActions(docVersion.Id, publishDate.Value);

                // This re-reads the version view after saving, so the returned row reflects the
                // published state.
                DocDocumentVersionViewBase version = await _sphereContext.DocDocumentVersionViewBase.Where(x => x.VersId == docVersionId).FirstAsync();
                // The letter priority is keyed by version id and is null when no letter row
                // exists.
                int? priority = await _sphereContext.DocLetter.Where(x => x.Id == docVersionId).Select(x => x.LetterPriority).FirstOrDefaultAsync();

                // A silent publication still creates actions but sends no notifications.
                if (silent)
                {
                    return version;
                }

                IEnumerable<DocVersionActionView> actions = await _actionsService.GetActions(docVersionId);

                if (actions is not null)
                {
                    foreach (DocVersionActionView action in actions)
                    {
                        // Non-contract documents get an action notification. Contracts are
                        // notified only when KindId is a defined OfferTypeEnum value; all other
                        // contracts are skipped.
                        if (doc.TypeId != (int)DocumentTypeEnum.Contract)
                        {
                            bool res = await _notificationsService.ActionAddNotification(action.InitiatorUid.GetValueOrDefault(), action.ResponsibleUid.GetValueOrDefault(), action, doc.Name, version.TypeId, version.SubtypeId, priority);
                            if (!res) _logger.LogWarning($"Не удалось оповестить ответственного {action.ResponsibleName} о новом поручении при публикации документа {doc.Name}");
                        }
                        else if (Enum.IsDefined(typeof(OfferTypeEnum), doc.KindId))
                        {
                            // If no contract row exists, Guid.Empty and null values are sent
                            // instead.
                            var contract = _sphereContext.DocContractView.FirstOrDefault(x => x.VersId == docVersion.Id);
                            var res = await _notificationsService.PublishOfferNotification(
                                action.InitiatorUid.GetValueOrDefault(),
                                action.ResponsibleUid.GetValueOrDefault(),
                                contract?.Uid ?? Guid.Empty,
                                contract?.Subject,
                                contract?.ContractNumber,
                                contract?.ContractDate
                            );
                            // A failed notification only logs a warning, and the loop moves on to
                            // the next action.
                            if (!res)
                            {
                                _logger.LogWarning($"Не удалось оповестить ответственного {action.ResponsibleName} о новом поручении при публикации документа {doc.Name}");
                            }
                        }
                    }
                }

                return version;
            }
            catch (Exception e)
            {
                // A failure after SaveChangesAsync still returns null, even though publication has
                // already been stored.
                _logger.LogError(e, $"Ошибка публикации версии документа {docVersionId}");
                return default;
            }
        }
    }
}
