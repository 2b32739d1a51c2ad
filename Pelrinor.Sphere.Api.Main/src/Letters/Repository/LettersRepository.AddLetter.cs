/*
 * Saves a new letter taken from a combined letter view as several linked database rows inside one
 * transaction, then reads it back as a fully filled view. First it clears any keys the caller
 * sent, so every row is inserted as new. Then it inserts the document, its domain link, the
 * document version, the letter row, and the child marks and participants, in that order. Each
 * insert may depend on keys produced by an earlier save. Any failure is logged and turns into a
 * null result instead of an exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    /// <summary>
    /// Обработчик бд для писем
    /// </summary>
    [SphereService(Microsoft.Extensions.DependencyInjection.ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Returns the stored letter as re-read from the view, or null if any step throws.
        /// </summary>
        public async Task<DocLetterView?> AddLetterRepositoryAsync(SecUser creator, DocLetterView letter, CancellationToken ct)
        {
            try
            {
                // The incoming view is reused as the source for every entity cast below, so its
                // keys, dates, authors and state are overwritten first and never come from the
                // caller.
                letter.Id = 0;
                letter.Name = letter.Subject;
                letter.DateCreate = DateTime.Now;
                letter.VersDateCreate = DateTime.Now;
                letter.AuthorUid = creator.Uid;
                letter.VersAuthorUid = creator.Uid;
                letter.StateId = 0;
                
                // Child records lose their own keys and their link to any earlier letter, so they
                // can only attach to the letter created here.
                letter.ReceiveMarks?.ForEach(x =>
                {
                    x.Id = default;
                    x.Uid = default;
                    x.LetterUid = default;
                });
                
                if (letter.Sender != null)
                {
                    letter.Sender.Id = default;
                    letter.Sender.Uid = default;
                    letter.Sender.LetterUid = default;
                }
                
                letter.Receivers?.ForEach(x =>
                {
                    x.Id = default;
                    x.Uid = default;
                    x.LetterUid = default;
                });
                
                letter.Approvers?.ForEach(x =>
                {
                    x.Id = default;
                    x.Uid = default;
                    x.LetterUid = default;
                });
                
                // All saves below share this transaction; if the inner catch returns before the
                // commit, disposing the transaction rolls the inserts back.
                await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);

                try
                {
                    var docDocument = (DocDocument)letter;

                    _sphereContext.DocDocument.Add(docDocument);

                    // This first save makes the document's Id and Uid valid, and the domain link
                    // and version below both read them.
                    await _sphereContext.SaveChangesAsync(ct);
                    
                    _sphereContext.AppObjectDomain.Add(new AppObjectDomain
                    {
                        AuthorUid = creator.Uid, 
                        DateCreate = DateTime.Now,
                        DomainUid = creator.DomainUid,
                        ObjectUid = docDocument.Uid
                    });
                    
                    // The version is built from the same view and tied to the document just saved;
                    // its author comes from the document, which is the creator.
                    var docVersion = (DocDocumentVersion)letter;
                    
                    docVersion.DocumentId = docDocument.Id;
                    docVersion.AuthorUid = docDocument.AuthorUid;
                    
                    _sphereContext.DocDocumentVersion.Add(docVersion);

                    await _sphereContext.SaveChangesAsync(ct);
                    
                    // The version Id is known only after the second save; the tracked document
                    // picks up this change on the next save.
                    docDocument.ActualVersionId = docVersion.Id;
                    
                    var docLetter = (DocLetter)letter;

                    // The letter row takes the version's Id and Uid, so one key identifies both.
                    docLetter.Id = docVersion.Id;
                    docLetter.Uid = docVersion.Uid;
                    
                    _sphereContext.DocLetter.Add(docLetter);
                    
                    await _sphereContext.SaveChangesAsync(ct);
                    
                    if (letter.ReceiveMarks != null && letter.ReceiveMarks.Any())
                    {
                        var newMarks = letter.ReceiveMarks.Select(x => (DocLetterReceiveMark)x).ToArray();

                        newMarks.AsParallel().ForAll(x =>
                        {
                            x.Id = default;
                            x.Uid = default;
                            // The letter's Uid must be set by the previous save, otherwise reading
                            // Value throws and the inner catch returns null.
                            x.LetterUid = docLetter.Uid!.Value;
                        });

                        _sphereContext.DocLetterReceiveMark.AddRange(newMarks);
                    }

                    if (letter.Sender != null)
                    {
                        var newSender = (DocLetterParticipant)letter.Sender;
                        
                        // The sender always gets role type 1 here, while receivers and approvers
                        // keep whatever role the cast gives them.
                        newSender.RoleTypeId = 1;
                        newSender.LetterUid = docLetter.Uid!.Value;
                        
                        _sphereContext.DocLetterParticipant.Add(newSender);
                    }

                    if (letter.Receivers != null && letter.Receivers.Any())
                    {
                        var newSender = letter.Receivers.Select(x => (DocLetterParticipant)x).ToArray();

                        newSender.AsParallel().ForAll(x =>
                        {
                            x.Id = default;
                            x.Uid = default;
                            x.LetterUid = docLetter.Uid!.Value;
                        });

                        _sphereContext.DocLetterParticipant.AddRange(newSender);
                    }
                    
                    if (letter.Approvers != null && letter.Approvers.Any())
                    {
                        var newApprovers = letter.Approvers.Select(x => (DocLetterParticipant)x).ToArray();

                        newApprovers.AsParallel().ForAll(x =>
                        {
                            x.Id = default;
                            x.Uid = default;
                            x.LetterUid = docLetter.Uid!.Value;
                        });

                        _sphereContext.DocLetterParticipant.AddRange(newApprovers);
                    }
                    
                    // Copied onto the tracked letter and written by the final save together with
                    // the children and the actual version link.
                    docLetter.UnitUid = letter.UnitUid;
                    
                    await _sphereContext.SaveChangesAsync(ct);

                    // The view's version key equals the letter Id, so this value finds the new row
                    // when the letter is read back.
                    letter.VersId = docLetter.Id;
                    
                    await transaction.CommitAsync(ct); 
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Ошибка транзакции при добавлении письма");

                    return default;
                }
                
                // Runs after the commit with a token that cannot be cancelled, so the caller's
                // token can no longer stop the result from being returned; if no row matches, null
                // goes on to the fill step.
                letter = await _sphereContext.DocLetterView
                    .AsNoTracking()
                    .Where(x => x.VersId == letter.VersId)
                    .FirstOrDefaultAsync(CancellationToken.None);
                
                letter = await FillLetterData(letter, CancellationToken.None);
                
                return letter;
            }
            catch (Exception ex)
            {
                // Covers the key resets, the transaction start, the read-back and the fill step,
                // so those failures also end in a logged null.
                _logger.LogError(ex, "Ошибка при добавлении письма");

                return default;
            }
        }
    }
}
