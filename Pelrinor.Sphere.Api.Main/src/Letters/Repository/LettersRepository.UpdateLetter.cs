/*
 * Saves an edited letter across its document, version, letter, receive-mark and participant tables
 * inside one database transaction, then reloads and returns the stored view. The incoming view is
 * converted into each entity type in turn, and every SaveChangesAsync call depends on keys or
 * tracked state set by the steps before it. Any failure is logged and turns into a null result,
 * and a transaction that was never committed rolls back when it is disposed.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

/// <summary>
/// Репозиторий писем
/// </summary>
public partial class LettersRepository
{
    public async Task<DocLetterView?> UpdateLetterAsync(DocLetterView letter, SecUser creator, CancellationToken ct = default)
    {
        // A non-positive Id cannot name a stored letter, so the database is never touched and null
        // is returned.
        if (letter.Id <= 0) return null;
        try
        {
            // A date that carries no time of day (midnight) is stamped with the current clock
            // time, so 00:00 on a given day becomes that day at the moment of saving.
            if (letter.DateCreate is not null && letter.DateCreate.Value.TimeOfDay == TimeSpan.Zero)
                letter.DateCreate = letter.DateCreate.Value.Add(DateTime.Now.TimeOfDay);

            if (letter.VersDateCreate is not null && letter.VersDateCreate.Value.TimeOfDay == TimeSpan.Zero)
                letter.VersDateCreate = letter.VersDateCreate.Value.Add(DateTime.Now.TimeOfDay);

            await using (IDbContextTransaction transaction = await _sphereContext.Database.BeginTransactionAsync(ct))
            {
                try
                {
                    var doc = (DocDocument)letter;
                    _sphereContext.DocDocument.Update(doc);
                    _sphereContext.Entry(doc).State = EntityState.Modified;
                    // RatState is left out of the UPDATE, so the stored value survives whatever
                    // the request carries.
                    _sphereContext.Entry(doc).Property(p => p.RatState).IsModified = false;

                    await _sphereContext.SaveChangesAsync(ct);

                    // Links the document to the creator's domain only once; the new row is written
                    // by the next save.
                    if (!_sphereContext.AppObjectDomain.Any(x => x.DomainUid == creator.DomainUid && x.ObjectUid == doc.Uid))
                    {
                        _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                        {
                            AuthorUid = creator.Uid,
                            DateCreate = DateTime.Now,
                            DomainUid = creator.DomainUid,
                            ObjectUid = doc.Uid
                        });
                    }

                    var docVers = (DocDocumentVersion)letter;
                    docVers.DocumentId = doc.Id;
                    _sphereContext.DocDocumentVersion.Update(docVers);
                    // IsTemplate keeps its stored value.
                    _sphereContext.Entry(docVers).Property(x => x.IsTemplate).IsModified = false;
                    await _sphereContext.SaveChangesAsync(ct);

                    // doc is still tracked, so this change is written by the save that follows the
                    // letter update.
                    doc.ActualVersionId = docVers.Id;

                    var docLetter = (DocLetter)letter;
                    docLetter.UnitUid = letter.UnitUid;
                    _sphereContext.DocLetter.Update(docLetter);
                    await _sphereContext.SaveChangesAsync(ct);

                    var receiveMarks = letter.ReceiveMarks.Select(x => (DocLetterReceiveMark)x).ToArray();
                    // Every mark is bound to this letter; this assumes the converted letter has a
                    // Uid.
                    receiveMarks.AsParallel().ForAll(x => x.LetterUid = docLetter.Uid!.Value);
                    var oldRecMarks = _sphereContext.DocLetterReceiveMark.Where(x => x.LetterUid == docLetter.Uid).AsNoTracking().ToArray();
                    // Marks are matched by Id and Uid. Matches are updated, new ones inserted (each of
                    // them, though new marks match one another), and stored marks missing from the
                    // request are deleted.
                    var toUpdate = receiveMarks.Intersect(oldRecMarks, new ReceiveMarkByIdAndUidComparer()).ToArray();
                    var toInsert = receiveMarks.Where(x => !oldRecMarks.Contains(x, new ReceiveMarkByIdAndUidComparer())).ToArray();
                    var toDelete = oldRecMarks.Except(receiveMarks, new ReceiveMarkByIdAndUidComparer()).ToArray();

                    _sphereContext.DocLetterReceiveMark.UpdateRange(toUpdate);
                    _sphereContext.DocLetterReceiveMark.AddRange(toInsert);
                    _sphereContext.DocLetterReceiveMark.RemoveRange(toDelete);

                    // Participants are replaced rather than merged: all stored rows for the letter
                    // are deleted, then the sender, receivers and approvers are added again.
                    _sphereContext.DocLetterParticipant.RemoveRange(_sphereContext.DocLetterParticipant.Where(x => x.LetterUid == docLetter.Uid));

                    var sender = (DocLetterParticipant)letter.Sender;
                    // Only the sender's role is set here; receivers and approvers keep the role
                    // from their conversion.
                    sender.RoleTypeId = 1;
                    sender.LetterUid = docLetter.Uid ?? new Guid();
                    _sphereContext.DocLetterParticipant.Add(sender);

                    var receivers = letter.Receivers.Select(x => (DocLetterParticipant)x).ToArray();
                    receivers.AsParallel().ForAll(x => x.LetterUid = docLetter.Uid!.Value);
                    _sphereContext.DocLetterParticipant.AddRange(receivers);

                    var approvers = letter.Approvers.Select(x => (DocLetterParticipant)x).ToArray();
                    approvers.AsParallel().ForAll(x => x.LetterUid = docLetter.Uid!.Value);
                    _sphereContext.DocLetterParticipant.AddRange(approvers);

                    // One save writes the mark changes and the participant replacement together
                    // before commit.
                    await _sphereContext.SaveChangesAsync(ct);
                    letter.Id = docLetter.Id;
                    await transaction.CommitAsync(ct);
                }
                catch (Exception exT)
                {
                    _logger.LogError(exT, "Ошибка транзакции при обновлении письма");
                    return null;
                }
            }

            // Reads the committed row untracked, so the result reflects the database, not the
            // entities still held by the context.
            var act = await _sphereContext.DocLetterView.AsNoTracking().FirstOrDefaultAsync(x => x.VersId == letter.Id);
            return await FillLetterData(act, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // Catches failures outside the transaction block, such as starting the transaction,
            // reading the view or filling its data.
            _logger.LogError(ex, "Ошибка при обновлении письма");
            return null;
        }
    }
}
