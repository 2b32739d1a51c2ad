using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Letters.Repository.DTO;
using DocumentFormat.OpenXml.EMMA;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DocLetter = Pelrinor.Sphere.Api.Data.Models.DocLetter;
using DocLetterParticipant = Pelrinor.Sphere.Api.Data.Models.DocLetterParticipant;
using DocLetterReceiveMark = Pelrinor.Sphere.Api.Data.Models.DocLetterReceiveMark;
using DocLetterView = Pelrinor.Sphere.Api.Data.Models.DocLetterView;
using AppObjectDomain = Pelrinor.Sphere.Api.Data.Models.AppObjectDomain;
using SecUser = Pelrinor.Sphere.Api.Data.Models.SecUser;
using AccessModes = Pelrinor.Sphere.Api.Data.Models.AccessModes;
using DocLetterParticipantView = Pelrinor.Sphere.Api.Data.Models.DocLetterParticipantView;
using DocLetterReceiveMarkView = Pelrinor.Sphere.Api.Data.Models.DocLetterReceiveMarkView;
using DocDocumentVersion = Pelrinor.Sphere.Api.Data.Models.DocDocumentVersion;
using DocDocumentView = Pelrinor.Sphere.Api.Data.Models.DocDocumentView;
using DocDocumentVerComponent = Pelrinor.Sphere.Api.Data.Models.DocDocumentVerComponent;
using DocDocumentVerComponentType = Pelrinor.Sphere.Api.Data.Models.DocDocumentVerComponentType;
using DocDocumentVerFileStatus = Pelrinor.Sphere.Api.Data.Models.DocDocumentVerFileStatus;
using Microsoft.Extensions.DependencyInjection;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Office.CoverPageProps;
using DocumentFormat.OpenXml.Math;
using DocDocumentVerStoredFile = Pelrinor.Sphere.Api.Data.Models.DocDocumentVerStoredFile;
using Microsoft.AspNetCore.StaticFiles;
using static Pelrinor.Sphere.Api.Main.Services.Letters.Repository.LettersRepository;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Saves the letter as a new version inside one transaction, then reloads it from
        /// DocLetterView. Returns null on any failure, so callers cannot tell a rollback from a
        /// letter that could not be reloaded.
        /// </summary>
        public async Task<DocLetterView?> CreateNewVersion(SecUser creator, DocLetterView letter, CancellationToken ct)
        {
            try
            {
                // The incoming view is changed in place. Its version ids and the ids of its child
                // rows are cleared so that every row is inserted as new, not as an update of the
                // previous version.
                letter.VersAuthorUid = creator.Uid;
                letter.VersDateCreate = DateTime.Now;
                letter.VersUid = null;
                letter.VersId = null;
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
                    // The transaction spans all three SaveChangesAsync calls. If any step throws,
                    // disposing the transaction without a commit undoes the earlier saves.
                    await using var transaction = await _sphereContext.Database.BeginTransactionAsync(ct);
                    try
                    {
                        // The domain link is keyed by letter.Uid, not by the version. It is added
                        // only the first time a letter is saved in the creator's domain, so later
                        // versions do not duplicate it.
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

                        // The version row is saved first so that the database assigns its Id and
                        // Uid. The letter row reuses those values below.
                        var docVersion = (DocDocumentVersion)letter;
                        _sphereContext.DocDocumentVersion.Add(docVersion);

                        await _sphereContext.SaveChangesAsync(ct);

                        var docLetter = (DocLetter)letter;

                        // The letter row shares its key with the version row. This only works
                        // after the SaveChangesAsync above has filled docVersion.Id and
                        // docVersion.Uid.
                        docLetter.Id = docVersion.Id;
                        docLetter.Uid = docVersion.Uid;

                        _sphereContext.DocLetter.Add(docLetter);

                        await _sphereContext.SaveChangesAsync(ct);

                        // Child rows need docLetter.Uid, so they can only be added after the
                        // second save.
                        if (letter.ReceiveMarks?.Any() == true)
                        {
                            var arr = letter.ReceiveMarks?.Select(x => (DocLetterReceiveMark)x)?.ToArray();
                            // Each element gets only its own field written, so the parallel loop
                            // does not touch shared state.
                            arr?.AsParallel().ForAll(x => x.LetterUid = docLetter.Uid.Value);

                            _sphereContext.DocLetterReceiveMark.AddRange(arr);
                        }

                        if (letter.Sender != null)
                        {
                            var doc = (DocLetterParticipant)letter.Sender;
                            // The sender is stored with role 1. FillLetterData reads the sender
                            // back using DocLetterParticipantRoleTypes.Sender, so the two values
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
                                x.RoleTypeId = (short)DocLetterParticipantRoleTypes.Recipient;
                                x.LetterUid = docLetter.Uid.Value;
                            });

                            _sphereContext.DocLetterParticipant.AddRange(arr);
                        }

                        if (letter.Approvers?.Any() == true)
                        {
                            var arr = letter.Approvers?.Select(x => (DocLetterParticipant)x)?.ToArray();
                            arr?.AsParallel().ForAll(x =>
                            {
                                x.RoleTypeId = (short)DocLetterParticipantRoleTypes.Approver;
                                x.LetterUid = docLetter.Uid.Value;
                            });

                            _sphereContext.DocLetterParticipant.AddRange(arr);
                        }

                        // One save writes the receive marks and all participants together.
                        await _sphereContext.SaveChangesAsync(ct);

                        // VersId is set before the commit because the reload below looks up the
                        // letter by this value.
                        letter.VersId = docLetter.Id;

                        await transaction.CommitAsync(ct);
                    }
                    catch (Exception e)
                    {
                        // A failure here returns null before the reload, and the transaction is
                        // rolled back on dispose.
                        _logger.LogError(e, $"Ошибка транзакции при создании новой версии письма");
                        return null;
                    }
                }

                // The reload ignores the caller's token, so a cancellation after the commit cannot
                // lose the result of a saved version. If the view has no row, letter is null when
                // passed to FillLetterData.
                letter = await _sphereContext.DocLetterView.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.VersId == letter.VersId, CancellationToken.None);

                letter = await FillLetterData(letter, CancellationToken.None);
                return letter;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка при создании новой версии письма");

                return null;
            }
        }

        /// <summary>
        /// Fills in favourites, participants, receipt marks and the pending-approval flag on each
        /// view, and returns the same instances. docs is enumerated several times, so a lazy
        /// sequence is evaluated again each time.
        /// </summary>
        public async Task<IEnumerable<DocLetterView>> FillLetterData(IEnumerable<DocLetterView> docs, Guid? isFavoritesForUser, CancellationToken ct)
        {
            // Подготовка избранных писем по документам из выборки
            IQueryable<Favourites>? favourites = isFavoritesForUser.HasValue
                ? _sphereContext.Favourites.AsNoTracking()
                    .Where(x => x.UserUid == isFavoritesForUser
                                && docs.Any(g => x.AppObjectUid == g.VersUid))
                : null;

            // Подготовка участниов писем по документам из выборки
            var docLetterParticipants = docs.Select(x => x.Uid).Distinct().ToArray();
            // Participants for all letters are loaded in one query and grouped by letter. The
            // dictionary stays null when nothing is found, and each lookup below checks for that.
            var letterParticipantsArr = await _sphereContext.DocLetterParticipantView
                .AsNoTracking()
                .Where(x => docLetterParticipants.Contains(x.LetterUid!.Value))
                .ToArrayAsync(ct);
            Dictionary<Guid, IGrouping<Guid, DocLetterParticipantView>>? letterParticipants = letterParticipantsArr
                .Any() ? letterParticipantsArr.GroupBy(x => x.LetterUid!.Value).ToDictionary(x => x.Key, x => x) : null;

            // Подготовка отметок о приеме писем по документам из выборки
            var docLetterReceiveMark = docs.Select(x => x.Uid).Distinct().ToArray();
            // Receive marks use the same one-query-and-group pattern as participants.
            var letterReceiveMarkArr = await _sphereContext.DocLetterReceiveMarkView
                .AsNoTracking()
                .Where(x => docLetterReceiveMark.Contains(x.LetterUid!.Value))
                .ToArrayAsync(ct);
            Dictionary<Guid, IGrouping<Guid, DocLetterReceiveMarkView>>? letterReceiveMarks = letterReceiveMarkArr
                .Any() ? letterReceiveMarkArr.GroupBy(x => x.LetterUid!.Value)
                    .ToDictionary(x => x.Key, x => x) : null;

            // Подготовка состава заявки для согласования

            var forApprovementArr = await _sphereContext.DocDocumentVersion.AsNoTracking()
                .Include(x => x.ForApprovement)
                .Where(x => docs.Any(d => d.Uid == x.Uid)
                            && x.ForApprovement!.FinishDate == null)
                .Select(x => x.Uid)
                .ToArrayAsync(ct);


            // Letters with no participants or no marks keep whatever Sender, Receivers, Approvers
            // and ReceiveMarks they already had. Those fields are not cleared.
            foreach (var docLetterView in docs)
            {
                if (isFavoritesForUser != null)
                {
                    // favourites is a deferred query, so this runs one database query per letter.
                    docLetterView.IsFavourites = favourites?.Any(x => x.AppObjectUid == docLetterView.VersUid) == true;
                }
                if (letterParticipants?.ContainsKey(docLetterView.Uid!.Value) == true)
                {
                    var p = letterParticipants[docLetterView.Uid!.Value];
                    // Only the first sender is taken. Any further sender rows are ignored.
                    docLetterView.Sender = p.FirstOrDefault(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Sender);
                    docLetterView.Receivers = p.Where(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Recipient)
                        .Select(x => (DocLetterParticipantView)x).ToList();
                    docLetterView.Approvers = p.Where(x => x.RoleTypeId == (short)DocLetterParticipantRoleTypes.Approver)
                        .Select(x => (DocLetterParticipantView)x).ToList();
                }
                if (letterReceiveMarks?.ContainsKey(docLetterView.Uid!.Value) == true)
                {
                    docLetterView.ReceiveMarks = letterReceiveMarks[docLetterView.Uid!.Value].Select(x => (DocLetterReceiveMarkView)x).ToList();
                }

                // A letter is flagged when one of its versions has a ForApprovement with no
                // FinishDate, meaning the approval is still open.
                if (docLetterView.Uid.HasValue && forApprovementArr.Contains(docLetterView.Uid.Value))
                {
                    docLetterView.ForApprovementExists = true;
                }
            }

            return docs;
        }
    }
}
