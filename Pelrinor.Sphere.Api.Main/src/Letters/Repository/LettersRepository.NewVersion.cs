/*
 * Creates a new version of an existing letter from a letter view. It first clears the version keys
 * and the child row keys on the incoming view. Then, in one database transaction, it writes a
 * domain link if one is missing, a document version row, and a letter row that shares the
 * version's keys. Receive marks and participants are written last, pointing at the new letter.
 * After commit it reloads the stored view by version id and completes it through FillLetterData.
 * Any exception is logged and yields null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocLetter = Pelrinor.Sphere.Api.Data.Models.DocLetter;
using DocLetterParticipant = Pelrinor.Sphere.Api.Data.Models.DocLetterParticipant;
using DocLetterReceiveMark = Pelrinor.Sphere.Api.Data.Models.DocLetterReceiveMark;
using DocLetterView = Pelrinor.Sphere.Api.Data.Models.DocLetterView;
using AppObjectDomain = Pelrinor.Sphere.Api.Data.Models.AppObjectDomain;
using SecUser = Pelrinor.Sphere.Api.Data.Models.SecUser;
using DocLetterParticipantView = Pelrinor.Sphere.Api.Data.Models.DocLetterParticipantView;
using DocLetterReceiveMarkView = Pelrinor.Sphere.Api.Data.Models.DocLetterReceiveMarkView;
using DocDocumentVersion = Pelrinor.Sphere.Api.Data.Models.DocDocumentVersion;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Mutates the passed view in place, clearing its keys and later setting VersId, before
        /// replacing it with the reloaded one. Returns null on any failure.
        /// </summary>
        public async Task<DocLetterView?> CreateNewVersion(SecUser creator, DocLetterView letter, CancellationToken ct)
        {
            try
            {
                letter.VersAuthorUid = creator.Uid;
                letter.VersDateCreate = DateTime.Now;
                // Clearing both version keys means the version and letter rows converted from this
                // view carry none of the source version's keys. The saves below fill them in.
                letter.VersUid = null;
                letter.VersId = null;
                // Child keys are cleared for the same reason. LetterUid is cleared too and set
                // again once the new letter row has a Uid.
                letter.ReceiveMarks?.ForEach(x =>
                {
                    x.Id = null;
                    x.Uid = null;
                    x.LetterUid = null;
                });
                if (letter.Sender != null)
                {
                    letter.Sender.Id = null;
                    letter.Sender.Uid = null;
                    letter.Sender.LetterUid = null;
                }
                letter.Receivers?.ForEach(x =>
                {
                    x.Id = null;
                    x.Uid = null;
                    x.LetterUid = null;
                });
                letter.Approvers?.ForEach(x =>
                {
                    x.Id = null;
                    x.Uid = null;
                    x.LetterUid = null;
                });
                {
                    await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
                    try
                    {
                        // The domain link is keyed on the creator's domain and the letter's Uid.
                        // Later versions of the same letter in the same domain therefore add no
                        // second link.
                        var needToAddDomain = !await _sphereContext.AppObjectDomain
                            .AnyAsync(x => x.DomainUid == creator.DomainUid && x.ObjectUid == letter.Uid, ct);

                        if (needToAddDomain)
                        {
                            _sphereContext.AppObjectDomain.Add(
                                new AppObjectDomain
                                {
                                    AuthorUid = creator.Uid,
                                    DateCreate = DateTime.Now,
                                    DomainUid = creator.DomainUid,
                                    ObjectUid = letter.Uid,
                                }
                            );
                        }

                        var docVersion = (DocDocumentVersion)letter;
                        _sphereContext.DocDocumentVersion.Add(docVersion);

                        // This save must come first so that docVersion has its Id and Uid before
                        // the letter row copies them.
                        await _sphereContext.SaveChangesAsync(ct);

                        var docLetter = (DocLetter)letter;

                        // The letter row reuses the version row's Id and Uid, so both rows
                        // describe one version under the same keys.
                        docLetter.Id = docVersion.Id;
                        docLetter.Uid = docVersion.Uid;

                        _sphereContext.DocLetter.Add(docLetter);

                        // The letter row is saved before any child rows, so docLetter.Uid is
                        // persisted and can be referenced by them.
                        await _sphereContext.SaveChangesAsync(ct);

                        if (letter.ReceiveMarks?.Any() == true)
                        {
                            var arr = letter.ReceiveMarks?.Select(x => (DocLetterReceiveMark)x)?.ToArray();
                            // Each mark is pointed at the new letter's Uid, not the Uid of the
                            // version it was copied from.
                            arr?.AsParallel().ForAll(x => x.LetterUid = docLetter.Uid.Value);

                            _sphereContext.DocLetterReceiveMark.AddRange(arr);
                        }

                        if (letter.Sender != null)
                        {
                            var doc = (DocLetterParticipant)letter.Sender;
                            // The sender is stored with role 1. FillLetterData reads the sender
                            // back as ParticipantRoleType.Sender, so the two values
                            // must stay equal.
                            short roleId = 1;
                            doc.RoleTypeId = roleId;
                            doc.LetterUid = docLetter.Uid.Value;

                            _sphereContext.DocLetterParticipant.Add(doc);
                        }

                        if (letter.Receivers?.Any() == true)
                        {
                            var arr = letter.Receivers?.Select(x => (DocLetterParticipant)x)?.ToArray();
                            arr?.AsParallel().ForAll(x =>
                            {
                                // Receivers and approvers share one table and are told apart only
                                // by RoleTypeId, like the sender with role 1.
                                x.RoleTypeId = (short)ParticipantRoleType.Recipient;
                                x.LetterUid = docLetter.Uid.Value;
                            });

                            _sphereContext.DocLetterParticipant.AddRange(arr);
                        }

                        if (letter.Approvers?.Any() == true)
                        {
                            var arr = letter.Approvers?.Select(x => (DocLetterParticipant)x)?.ToArray();
                            arr?.AsParallel().ForAll(x =>
                            {
                                x.RoleTypeId = (short)ParticipantRoleType.Approver;
                                x.LetterUid = docLetter.Uid.Value;
                            });

                            _sphereContext.DocLetterParticipant.AddRange(arr);
                        }

                        // A single save writes all receive marks and participants added above.
                        await _sphereContext.SaveChangesAsync(ct);

                        // VersId is set on the view so the reload below can find the version just
                        // created.
                        letter.VersId = docLetter.Id;

                        await transaction.CommitAsync(ct);
                    }
                    catch (Exception e)
                    {
                        // Disposing the transaction without a commit discards every write made in
                        // this block, so nothing of the new version is stored.
                        _logger.LogError(e, $"Ошибка транзакции при создании новой версии письма");
                        return null;
                    }
                }

                // The reload and FillLetterData use CancellationToken.None, so cancelling ct after
                // the commit does not stop them.
                letter = await _sphereContext.DocLetterView.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.VersId == letter.VersId, CancellationToken.None);

                letter = await FillLetterData(letter, CancellationToken.None);
                return letter;
            }
            catch (Exception e)
            {
                // This catch also covers failures in the reload or FillLetterData. In that case
                // the committed version stays in the database even though null is returned.
                _logger.LogError(e, $"Ошибка при создании новой версии письма");

                return null;
            }
        }
    }
}
