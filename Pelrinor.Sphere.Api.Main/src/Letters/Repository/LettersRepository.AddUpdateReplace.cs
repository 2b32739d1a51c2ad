/*
 * Creates, updates and reads letters, and moves one user's data onto another user. AddLetter and
 * UpdateLetter validate the incoming view and register referenced contractor, user and type ids
 * through SphereDocumentRepository.SaveOrUpdateSecUid. They then write entities through a
 * DbContext, queue action history in an ActionsRepository and commit, and finally reread the
 * letter through DocLetterView.LoadForView and FillLetterData. FillLetterData attaches
 * participants and receive marks to a batch of views keyed by VersUid. ReplacePartnerUser deletes
 * or repoints the listed user references inside one transaction before deleting the old user row,
 * and DocumentFilter turns numeric type codes into an SQL condition string.
 */
using System.Text;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository;

public partial class LettersRepository
{
    /// <summary>
    /// The LazyLoad extension pages one user's favourites with args and projects them through
    /// DocLetterView.LoadForView. FillLetterData gets userUid as the favourites marker, so only
    /// receive marks are attached and the participant lists stay null. FillLetterData returns null
    /// only for null input, and the array passed here is never null, hence the null-forgiving
    /// operator.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>> GetFavoriteLettersForUserLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct)
    {
        return (await FillLetterData(
            await new DbContext()
                .DocsFavorites
                .Where(x => x.UserUid == userUid)
                .LazyLoad(DocLetterView.LoadForView, args, ct)
                .ToArrayAsync(ct),
            ct,
            userUid))!;
        }
     
    public async Task<DocLetterView?> AddLetter(DocLetterView letter, SecUser creator, CancellationToken ct)
    {
        // The transaction is opened before validation, so a throwing ValidateLetter also goes
        // through the catch, which rolls back and rethrows.
        await using var transaction = await new DbContext().Database.BeginTransactionAsync(ct);
        try
        {
            await ValidateLetter(letter, ct);

            var doc = new DocDocument();
            var docLetter = new DocLetter();

            await using var dbContext = new DbContext();

            // Sender organisation and signer are optional. When present, their ids are registered
            // and copied onto the view's flat uid fields, which the letter mapping below reads.
            // ContractorUid or UserUid must then be non-null, or .Value throws and the add rolls
            // back.
            if (letter.SenderOrg is not null)
            {
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    letter.SenderOrg.ContractorUid!.Value,
                    SecUidTableTypes.SecContractor, ct);
                letter.SenderOrgUid = letter.SenderOrg.ContractorUid;
            }
            if (letter.Signer is not null)
            {
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    letter.Signer.UserUid!.Value,
                    SecUidTableTypes.SecUser, ct);
                letter.SignerUserUid = letter.Signer.UserUid;
            }
            
            // The document type uid is required: DocTypeUid!.Value throws
            // InvalidOperationException when it is null, before any entity is handed to
            // SaveLetter.
            await SphereDocumentRepository.SaveOrUpdateSecUid(
                letter.DocTypeUid!.Value,
                SecUidTableTypes.DocTypeFolder,
                ct);

            if (letter.Files is not null)
            {
                // Files are passed together with the doc object before any of its fields,
                // including Uid, are set below.
                await letter.Files.SaveFilesWithSphereDocument(doc, creator, ct);
            }
                
            
            // Document header fields are copied from the view. Name comes from the view's
            // Description and Description from ExecuteDesc, and the copy and control-done flags
            // start false.
            doc.Status = letter.Status;
            doc.StatusId = letter.StatusId;
            doc.Description = letter.ExecuteDesc;
            doc.DocTypeId = letter.DocTypeId;
            doc.DocTypeUid = letter.DocTypeUid;
            doc.DocSubtypeId = letter.EntrySubtypeId;
            doc.DocSubtypeUid = letter.EntrySubtypeUid;
            doc.IsCopy = false;
            doc.IsControl = letter.IsInControl;
            doc.IsControlDone = false;
            doc.MarkDoneDate = letter.MarkDoneDate;
            doc.Name = letter.Description;
            // Each DateTime.Now call reads the clock separately, so the appoint, change, create
            // and start stamps can differ by a few ticks. The end date is one year after its own
            // read: a start at time T gives an end of T plus one year.
            doc.VersAppointDate = DateTime.Now;
            doc.VersAppointUserUid = creator.Uid;
            doc.VersChangeDate = DateTime.Now;
            doc.VersChangeUserUid = creator.Uid;
            doc.VersCreateDate = DateTime.Now;
            doc.VersCreateUserUid = creator.Uid;
            doc.VersEndDate = DateTime.Now.AddYears(1);
            doc.VersStartDate = DateTime.Now;
            // Every Vers* user field points to the creator, so the creator is the author, changer,
            // appointer and state owner of version 1.
            doc.VersUserStateUid = creator.Uid;
            // Both state fields carry the same literal, once as text and once parsed to a Guid;
            // changing one without the other makes them disagree.
            doc.VersStateId = "1f8742ff-6148-ea11-b4d3-6f2624facf8b";
            doc.VersStateUid = Guid.Parse("1f8742ff-6148-ea11-b4d3-6f2624facf8b");
            // The document starts at version 1 with a fresh Uid, while the letter's own Version is
            // copied from the view below.
            doc.Version = 1;
            doc.Uid = Guid.NewGuid();
            doc.SignerUid = letter.Signer?.Uid;
            doc.SignerName = letter.Signer?.UserName;

            
            // Letter columns are mapped from the view. Names of the sender organisation, signer,
            // responsible user and address come from nested objects and stay null when those
            // objects are absent.
            docLetter.EntryDate = letter.EntryDate;
            docLetter.ExecuteDesc = letter.ExecuteDesc;
            docLetter.MarkDone = letter.MarkDone;
            docLetter.MarkDoneDate = letter.MarkDoneDate;
            docLetter.Name = letter.Description;
            docLetter.Numerator = letter.Numerator;
            docLetter.NumeratorGroup = letter.NumeratorGroup;
            docLetter.NumeratorId = letter.NumeratorId;
            docLetter.NumeratorUid = letter.NumeratorUid;
            docLetter.SenderOrgUid = letter.SenderOrgUid;
            docLetter.SenderOrgId = letter.SenderOrg?.ContractorId;
            docLetter.SenderOrgName = letter.SenderOrg?.ContractorName;
            docLetter.SenderOrgOfficeName = letter.SenderOrgOfficeName;
            docLetter.SenderOrgOfficeUid = letter.SenderOrgOfficeUid;
            docLetter.RegDate = letter.RegDate;
            docLetter.RegNum = letter.RegNum;
            docLetter.SenderUserUid = letter.SenderUserUid;
            docLetter.Status = letter.Status;
            docLetter.StatusId = letter.StatusId;
            docLetter.SignerUserUid = letter.SignerUserUid;
            docLetter.SignerName = letter.Signer?.UserName;
            docLetter.Pages = letter.Pages;
            docLetter.ResponsibleUserUid = letter.ResponsibleUser?.UserUid;
            docLetter.ResponsibleUserName = letter.ResponsibleUser?.UserName;
            docLetter.TopicUid = letter.Topic?.TopicUid;
            docLetter.TopicId = letter.Topic?.TopicId;
            docLetter.TopicName = letter.Topic_Name;
            docLetter.Version = letter.Version;
            docLetter.RecordIndex = letter.RecordIndex;
            // docLetter gets its Uid before saving so the receive mark and participants below can
            // point their LetterUid at it.
            docLetter.Uid = Guid.NewGuid();
            docLetter.IsPickup = letter.IsPickup;
            
            // SenderUserName is set from SenderUser first; when the physical person callback below
            // runs, it overwrites the value with the person's FullName.
            docLetter.SenderUserName = letter.SenderUser?.UserName;
            docLetter.SenderAddress = letter.SenderAddress;
            docLetter.AddressName = letter.Address?.AddressName;
            docLetter.SenderUserPost = letter.SenderUserPost;
            docLetter.SignerPost = letter.SignerPost;

            // The callback copies the physical person's name parts and PersonInn onto the letter.
            // The flag passed tells whether a person was sent at all.
            await TypeUtils.SetComplexFields(letter.PhysicalPerson, p =>
            {
                docLetter.SenderUserName = p.FullName;
                docLetter.PhysicalPersonLastName = p.LastName;
                docLetter.PhysicalPersonFirstName = p.FirstName;
                docLetter.PhysicalPersonPatrName = p.PatrName;
                docLetter.PhysicalPersonInn = p.PersonInn;
                // The nullable person type uid and id are copied only when present, so the letter
                // keeps its defaults otherwise.
                if (p.PhysicalPersonTypeUid != null) docLetter.PhysicalPersonTypeUid = (Guid)p.PhysicalPersonTypeUid;
                if (p.PhysicalPersonTypeId != null) docLetter.PhysicalPersonTypeId = (int)p.PhysicalPersonTypeId;
            }, letter.PhysicalPerson != null);

            // The type lookup runs only for a non-empty DocTypeUid. With no matching
            // DocStdModuleDocTypes row, EntryType and doc.DocType stay unset and DocTypeId keeps
            // the value copied from the view.
            if (letter.DocTypeUid is not null && letter.DocTypeUid.Value != Guid.Empty)
            {
                var docType = await dbContext.DocStdModuleDocTypes
                    .FirstOrDefaultAsync(x => x.TypeUid == letter.DocTypeUid, ct);

                if (docType is not null)
                {
                    docLetter.EntryType = docType.EntryTypeId;
                    doc.DocType = docType;
                    // doc.DocTypeUid equals letter.DocTypeUid from the header mapping, so this
                    // second query resolves to the same row as docType.
                    doc.DocTypeId =
                        (await dbContext.DocStdModuleDocTypes.FirstOrDefaultAsync(x => x.TypeUid == doc.DocTypeUid, ct))
                        ?.DocTypeId;
                }
            }

            // A matching subtype row overrides the letter's subtype uid and id and sets
            // doc.DocSubtype. The doc's DocSubtypeId is taken from that row's DocSubtypeId column,
            // not its TypeId.
            if (letter.EntrySubtypeUid is not null && letter.EntrySubtypeUid.Value != Guid.Empty)
            {
                var entrySubtype = await dbContext.DocStdModuleDocTypes
                    .FirstOrDefaultAsync(x => x.TypeUid == letter.EntrySubtypeUid, ct);

                if (entrySubtype is not null)
                {
                    docLetter.EntrySubtypeUid = entrySubtype.TypeUid;
                    docLetter.EntrySubtypeId = entrySubtype.TypeId;
                    doc.DocSubtype = entrySubtype;
                    doc.DocSubtypeId =
                        (await dbContext.DocStdModuleDocTypes.FirstOrDefaultAsync(
                            x => x.TypeUid == letter.EntrySubtypeUid, ct))?.DocSubtypeId;
                }
            }
            
            // A letter without its own partition falls back to the creator's default partition.
            doc.PartitionId = letter.PartitionId ?? creator.DefaultPartitionId;

            // The receive mark from the view is normalised before insert. Its Id, Uid and
            // LetterUid are cleared, then the new letter Uid and a fresh Uid are set, so no key
            // sent in the view reaches the row.
            if (letter.ReceiveMark is not null)
            {
                letter.ReceiveMark.Id = null;
                letter.ReceiveMark.Uid = null;
                letter.ReceiveMark.LetterUid = null;
                // Reflection turns each string property that is exactly "" into null. A null
                // string fails the comparison and stays null, and " " is left as it is.
                foreach (var property in letter.ReceiveMark.GetType().GetProperties())
                {
                    if (property.PropertyType == typeof(string) && (string)property.GetValue(letter.ReceiveMark)! == "")
                    {
                        property.SetValue(letter.ReceiveMark, null);
                    }
                }

                var receiveMark = (DocLetterReceiveMark)letter.ReceiveMark;
                receiveMark.LetterUid = docLetter.Uid.Value;
                // Both the receiving user uid and the sender organisation uid must be set, since
                // .Value on null throws and the whole add rolls back.
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    receiveMark.ReceiveUserUid!.Value,
                    SecUidTableTypes.SecUser, ct);
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    receiveMark.SenderOrgUid!.Value,
                    SecUidTableTypes.SecOrg, ct);
                receiveMark.Uid = Guid.NewGuid();
                dbContext.DocLetterReceiveMark.Add(receiveMark);
            }


            // The responsible user goes through the same normalisation and is stored as a
            // participant with the ResponsibleUser role type.
            if (letter.ResponsibleUser is not null)
            {
                letter.ResponsibleUser.Id = null;
                letter.ResponsibleUser.Uid = null;
                letter.ResponsibleUser.LetterUid = null;
                foreach (var property in letter.ResponsibleUser.GetType().GetProperties())
                {
                    if (property.PropertyType == typeof(string) && (string)property.GetValue(letter.ResponsibleUser)! == "")
                    {
                        property.SetValue(letter.ResponsibleUser, null);
                    }
                }

                var responsibleUser = (DocLetterParticipant)letter.ResponsibleUser;
                responsibleUser.LetterUid = docLetter.Uid.Value;
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    responsibleUser.ParticipantUserUid!.Value, 
                    SecUidTableTypes.SecUser, ct);
                responsibleUser.RoleTypeId = (int)DocLetterParticipantUserRoleTypes.ResponsibleUser;
                responsibleUser.Uid = Guid.NewGuid();
                dbContext.DocLetterParticipant.Add(responsibleUser);
            }

            if (letter.CoResponsibleUsers is not null)
            {
                // Each co-responsible user goes through the same steps, differing only in
                // RoleTypeId. Every item gets its own new Uid, so duplicates in the list become
                // separate rows.
                foreach (var user in letter.CoResponsibleUsers)
                {
                    user.Id = null;
                    user.Uid = null;
                    user.LetterUid = null;
                    foreach (var property in user.GetType().GetProperties())
                    {
                        if (property.PropertyType == typeof(string) && (string)property.GetValue(user)! == "")
                        {
                            property.SetValue(user, null);
                        }
                    }

                    var participant = (DocLetterParticipant)user;

                    await SphereDocumentRepository.SaveOrUpdateSecUid(
                        participant.ParticipantUserUid!.Value, 
                        SecUidTableTypes.SecUser, ct);
                    participant.LetterUid = docLetter.Uid.Value;
                    participant.RoleTypeId = (int)DocLetterParticipantUserRoleTypes.CoResponsibleUser;
                    participant.Uid = Guid.NewGuid();
                    dbContext.DocLetterParticipant.Add(participant);
                }
            }

            if (letter.Users is not null)
            {
                // Plain users are stored with the User role type. A null or empty list adds no
                // participant rows.
                foreach (var user in letter.Users)
                {
                    user.Id = null;
                    user.Uid = null;
                    user.LetterUid = null;
                    foreach (var property in user.GetType().GetProperties())
                    {
                        if (property.PropertyType == typeof(string) && (string)property.GetValue(user)! == "")
                        {
                            property.SetValue(user, null);
                        }
                    }

                    var participant = (DocLetterParticipant)user;

                    await SphereDocumentRepository.SaveOrUpdateSecUid(
                        participant.ParticipantUserUid!.Value, 
                        SecUidTableTypes.SecUser, ct);
                    participant.LetterUid = docLetter.Uid.Value;
                    participant.RoleTypeId = (int)DocLetterParticipantUserRoleTypes.User;
                    participant.Uid = Guid.NewGuid();
                    dbContext.DocLetterParticipant.Add(participant);
                }
            }
            
            
            
            // The export card XML is built from the filled docLetter with the creator as context
            // user. It must run after all letter fields, including the person and type data, are
            // set.
            doc.ExpCard = new DocLetterGenerationFactory(new SphereLetterContext {UserUid = creator.Uid})
                .CreateExpCardXml(docLetter);
            
            // SaveLetter receives doc, docLetter and the shared dbContext, which already tracks
            // the receive mark and participant rows added above. docLetter.Id is read only after
            // this call.
            await SaveLetter(doc, docLetter, dbContext, ct);

            await using var actionRepo = new ActionsRepository();
            // The document is reread by Uid from the same context and handed to SetControl with
            // the null-forgiving operator.
            var document = await dbContext.DocDocuments.FirstOrDefaultAsync(x =>
                x.Uid == doc.Uid, ct);

            // The direction picks both the action type and the flow. Direction 1 logs DocLetterAdd
            // with Incoming, 2 logs DocLetterOutAdd with Outgoing, and 3 logs DocLetterAdd with
            // SelfAdministrative.
            if (letter.LetterDirection == 1)
            {
                await actionRepo.RunJustForThis(new ActionHistory()
                {
                    Id = Guid.NewGuid(),
                    ActionDate = DateTime.Now,
                    ActionUserUid = creator.Uid,
                    ActionType = DocLetterActionType.DocLetterAdd,
                }, ActionEntities.DocLetter, docLetter.Id!.Value, ct);
                
                
                
                await SetControl(document!, DocLetterFlowTypes.Incoming,
                    null, ct, false, null, false, dbContext, actionRepo);
            } else if (letter.LetterDirection == 2)
            {
                await actionRepo.RunJustForThis(new ActionHistory()
                {
                    Id = Guid.NewGuid(),
                    ActionDate = DateTime.Now,
                    ActionUserUid = creator.Uid,
                    ActionType = DocLetterActionType.DocLetterOutAdd,
                }, ActionEntities.DocLetter, docLetter.Id!.Value, ct);
                
                await SetControl(document!, DocLetterFlowTypes.Outgoing,
                    null, ct, false, null, false, dbContext, actionRepo);
            } else if (letter.LetterDirection == 3)
            {
                await actionRepo.RunJustForThis(new ActionHistory()
                {
                    Id = Guid.NewGuid(),
                    ActionDate = DateTime.Now,
                    ActionUserUid = creator.Uid,
                    ActionType = DocLetterActionType.DocLetterAdd,
                }, ActionEntities.DocLetter, docLetter.Id!.Value, ct);
                
                await SetControl(document!, DocLetterFlowTypes.SelfAdministrative,
                    null, ct, false, null, false, dbContext, actionRepo);
            }
            else
            {
                // Any other direction value, such as 0 or null, throws here, and the catch rolls
                // back.
                throw new SphereException("Невозможно понять направление электронного проекта при его создании.");
            }

            // Every successful add also records a DocLetterChangeDocEditFields entry after the
            // direction entry.
            await actionRepo.RunJustForThis(new ActionHistory()
            {
                Id = Guid.NewGuid(),
                ActionDate = DateTime.Now,
                ActionUserUid = creator.Uid,
                ActionType = DocLetterActionType.DocLetterChangeDocEditFields,
            }, ActionEntities.DocLetter, docLetter.Id!.Value, ct);

            // RunAll is awaited before CommitAsync, so a failure while running the queued actions
            // reaches the catch and rolls back.
            await actionRepo.RunAll();
            
            await transaction.CommitAsync(ct);
            
            // The result is reread through LoadForView from the same context and completed by
            // FillLetterData with participants and the receive mark, since no favourites user is
            // passed.
            return (await FillLetterData(await (await DocLetterView
                .LoadForView(dbContext.DocLetters, ct))
                .FirstOrDefaultAsync(x => x.Uid == docLetter.Uid, ct), ct))!;
        }
        catch
        {
            // Rollback is followed by a bare throw, which keeps the original exception and its
            // stack trace.
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Loads the existing letter and document, registers the organisation and signer uids, and
    /// rebuilds the document's ExpCard from the view. Apart from that card, this method copies no
    /// other doc or letter column from the view. It then logs an edit action, commits and returns
    /// the reread view.
    /// </summary>
    public async Task<DocLetterView?> UpdateLetter(DocLetterView letter, SecUser creator, CancellationToken ct)
    {
        await using var transaction = await new DbContext().Database.BeginTransactionAsync(ct);
        try
        {
            await ValidateLetter(letter, ct);

            await using var dbContext = new DbContext();
            // FirstAsync throws InvalidOperationException when no letter or document matches, and
            // the catch then rolls back.
            var docLetter = await dbContext.DocLetters.FirstAsync(x => x.Uid == letter.Uid, ct);
            var doc = await dbContext.DocDocuments.FirstAsync(x => x.Uid == docLetter.DocumentUid, ct);

            if (letter.SenderOrg is not null)
            {
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    letter.SenderOrg.ContractorUid!.Value,
                    SecUidTableTypes.SecContractor, ct);
                letter.SenderOrgUid = letter.SenderOrg.ContractorUid;
            }
            if (letter.Signer is not null)
            {
                await SphereDocumentRepository.SaveOrUpdateSecUid(
                    letter.Signer.UserUid!.Value,
                    SecUidTableTypes.SecUser, ct);
                letter.SignerUserUid = letter.Signer.UserUid;
            }

            // Each value passed with ! must be present: RegDate, SignerUserUid, SenderOrgUid,
            // SenderUserUid, and ResponsibleUser with its ParticipantUserUid. A missing one throws
            // before saving. SignerUserUid and SenderOrgUid come from the nested objects when
            // those were sent, otherwise from the view's own fields, and a missing office uid
            // becomes Guid.Empty.
            doc.ExpCard = new DocLetterGenerationFactory(new SphereLetterContext {UserUid = creator.Uid})
                .CreateExpCardXmlFromParam(
                    Guid.Parse("f38dcdbf-6448-ea11-acd5-2fe6d1c340cf"),
                    letter.RegNum,
                    letter.RegDate!.Value,
                    letter.Numerator,
                    "",
                    DateTime.Now,
                    letter.ExecuteDesc,
                    letter.DocTypeUid,
                    letter.EntrySubtypeUid,
                    letter.EntryDate,
                    Guid.Empty,
                    letter.SignerPost,
                    letter.SignerUserUid!.Value,
                    letter.SenderOrgUid!.Value,
                    letter.SenderOrgOfficeUid ?? Guid.Empty,
                    letter.SenderUserPost,
                    letter.SenderUserUid!.Value,
                    letter.ResponsibleUser!.ParticipantUserUid!.Value);

            // SaveChangesAsync writes the tracked doc, whose only change made in this method is
            // ExpCard.
            await dbContext.SaveChangesAsync(ct);

            await using var actionRepo = new ActionsRepository();
            // An update is logged as DocLetterChangeDocEditFields, then run and committed in the
            // same order as in AddLetter.
            await actionRepo.RunJustForThis(new ActionHistory()
            {
                Id = Guid.NewGuid(),
                ActionDate = DateTime.Now,
                ActionUserUid = creator.Uid,
                ActionType = DocLetterActionType.DocLetterChangeDocEditFields,
            }, ActionEntities.DocLetter, docLetter.Id!.Value, ct);

            await actionRepo.RunAll();

            await transaction.CommitAsync(ct);

            return (await FillLetterData(await (await DocLetterView
                .LoadForView(dbContext.DocLetters, ct))
                .FirstOrDefaultAsync(x => x.Uid == docLetter.Uid, ct), ct))!;
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Заменяет пользователя во всех документах со всем связанными данными (масло масленное, комментарии, полномочия и т. д.)
    /// В случае, если оба док-та имеют общие данные, то выбирается новый, общие данные удаляются (т. е. данные от старого
    /// пользователя не переносятся, ибо сложно, да и старым пользователям они не нужны)   
    /// </summary>
    /// <returns>Успешность выполнения операции</returns>
    /// <exception cref="SphereException">Ошибка прав доступа или работы с данными</exception>
    public async Task<bool> ReplacePartnerUser(Guid oldUid, Guid newUid, string newName, CancellationToken ct)
    {
        // The shared connection is opened only when it was closed on entry, and the finally block
        // closes it only in that case, so a caller's open connection stays open.
        var isConnectionClose = !MainApp.IsConnectionOpen;
        if (isConnectionClose) MainApp.OpenConnection();

        try
        {
            await using var dbContext = new DbContext();
            // One transaction on this context covers every bulk step below, so the deletes, the
            // updates and the final user delete are committed together at the end.
            await using var transaction = await dbContext.Database.BeginTransactionAsync(ct);

            // Both users are looked up before any bulk change, so the null checks run first.
            var oldUser = await dbContext.SecUsers.FirstOrDefaultAsync(x => x.Uid == oldUid, ct);
            var newUser = await dbContext.SecUsers.FirstOrDefaultAsync(x => x.Uid == newUid, ct);
            
            oldUser.ThrowExceptionIfNull("Старый пользователь не был найден в БД, перезайдите в Сферу");
            newUser.ThrowExceptionIfNull("Новый пользователь не был найден в БД, перезайдите в Сферу");
            
            // удаление обычных связей
            await dbContext.SecDocsFavorite.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            // Rows of the old user in these tables are deleted rather than reassigned; only the
            // tables updated further down keep their data under newUid.
            await dbContext.SecSubscribers.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.DocDocSubscribers.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.DocDocSubscribersLog.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.DocVisasMacros.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.DocVisasMacrosSigners.Where(x => x.SignerUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.DocDocVisors.Where(x => x.VisorUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.DocDocVisorsLog.Where(x => x.VisorUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.DocsCommentFavorite.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            // Comments are matched through the writer's Poster navigation, so every comment posted
            // by the old user is removed.
            await dbContext.DocDocComments
                .Where(x => x.TextCommentWriter.Poster.Uid == oldUid)
                .BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.DocDocInformers.Where(x => x.LinkUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.DocDocInformersLog.Where(x => x.LinkUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.SecUserEntryPoints.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            // User rights are deleted twice, once by UserUid and once where the old user is the
            // MandateUid. Mandate powers are likewise deleted where the old user holds the mandate
            // and where he is the boss.
            await dbContext.SecUserRights.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.SecUserTasksPrivileges.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.SecUsersOsd.Where(x => x.SecUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.SecUserRights.Where(x => x.MandateUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.SecUserMandatePowers.Where(x => x.MandateUserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            await dbContext.SecUserMandatePowers.Where(x => x.BossUser!.Uid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            
            await dbContext.SecUserAccesses.Where(x => x.UserUid == oldUid).BulkDeleteAsync(cancellationToken: ct);
            // The first delete filters on newUid, not oldUid. The new user's existing records are
            // removed so the rows moved over from the old user below take their place.
            await dbContext.DocOrKadruMetas.Where(x => x.ResponsibleUserUid == newUid).BulkDeleteAsync(cancellationToken: ct);
            // Access roles are matched through the User navigation rather than a uid column.
            await dbContext.SecUserAccessRoles.Where(x => x.User.Uid == oldUid).BulkDeleteAsync(cancellationToken: ct);

            // обновление основных ссылок на новый пользователя (в том числе в нетерминальных записях таблиц)
            await dbContext.DocOrKadruMetas
                .Where(x => x.ResponsibleUserUid == oldUid)
                .BulkUpdateAsync(x => new EdPeople() { ResponsibleUserUid = newUid, ResponsibleUserName = newName }, cancellationToken: ct);
            
            // Letters are repointed in three separate updates: sender, signer and responsible.
            // Each writes newName into its matching name column, so a letter where the old user
            // held several of these roles is changed by each update.
            await dbContext.DocLetters
                .Where(x => x.SenderUserUid == oldUid)
                .BulkUpdateAsync(x => new DocLetter() { SenderUserUid = newUid, SenderUserName = newName }, cancellationToken: ct);
            
            await dbContext.DocLetters
                .Where(x => x.SignerUserUid == oldUid)
                .BulkUpdateAsync(x => new DocLetter() { SignerUserUid = newUid, SignerName = newName }, cancellationToken: ct);
            
            await dbContext.DocLetters
                .Where(x => x.ResponsibleUserUid == oldUid)
                .BulkUpdateAsync(x => new DocLetter() { ResponsibleUserUid = newUid, ResponsibleUserName = newName }, cancellationToken: ct);
    
            // Participant rows keep their role and letter link; only the user uid and name change.
            await dbContext.DocLetterParticipant
                    .Where(x => x.ParticipantUserUid == oldUid)
                    .BulkUpdateAsync(x => new DocLetterParticipant() { ParticipantUserUid = newUid, ParticipantUserName = newName }, cancellationToken: ct);
            
            // Users whose boss was the old user get newUser as their Boss.
            await dbContext.SecUsers
                .Where(x => x.Boss.Uid == oldUid)
                .BulkUpdateAsync(x => new SecUser() { Boss = newUser }, cancellationToken: ct);
            
            // так как Visa имеет несколько полей, завязанных на пользователя, то при реализации 
            // обновления через BulkUpdate (в движке), имя не обновляется, ибо его нет в объекте
            var visas = await dbContext.DocDocVisas.Where(x => x.SignerUser != null && x.SignerUser.Uid == oldUid).ToListAsync(cancellationToken: ct);
            visas.ForEach(x => x.SignerUser = newUser);
            // Each loaded list is saved right after its reassignment; an empty list leaves nothing
            // to save.
            await dbContext.BulkSaveChangesAsync(cancellationToken: ct); 
    
            // Approves and control approves are handled like visas: loaded, pointed at the tracked
            // newUser, and saved in bulk.
            var approves = await dbContext.DocDocApproves.Where(x => x.ApproveUser != null && x.ApproveUser.Uid == oldUid).ToListAsync(cancellationToken: ct);
            approves.ForEach(x => x.ApproveUser = newUser);
            await dbContext.BulkSaveChangesAsync(cancellationToken: ct);
            
            var controlApproves = await dbContext.DocDocControlApproves.Where(x => x.ApproveUser != null && x.ApproveUser.Uid == oldUid).ToListAsync(cancellationToken: ct);
            controlApproves.ForEach(x => x.ApproveUser = newUser);
            await dbContext.BulkSaveChangesAsync(cancellationToken: ct);
            
            // удаление основной записи из таблицы
            await dbContext.SecUsers.Where(x => x.Uid == oldUid).BulkDeleteAsync(cancellationToken: ct);

            // The old user row is removed before the commit and after every reference above has
            // been moved or deleted. Failures surface as exceptions, never as a false result.
            await transaction.CommitAsync(ct);
            
            return true;

        }
        finally
        {
            // A failure partway leaves the transaction uncommitted, so the earlier bulk deletes and
            // updates are rolled back.
            if (isConnectionClose) MainApp.CloseConnection();
        }
    }

    /// <summary>
    /// Null input gives null, and an empty input gives an empty array. Otherwise two queries fetch
    /// the receive marks and participants of all views at once by VersUid. The rows are grouped
    /// into dictionaries keyed by LetterUid, with a null LetterUid grouped under Guid.Empty.
    /// </summary>
    public async Task<IEnumerable<DocLetterView>?> FillLetterData(
        IEnumerable<DocLetterView>? docs, CancellationToken ct, Guid? isFavoritesForUser = null)
    {
        if (docs is null)
            return null;

        // The input is materialised once, so it is enumerated a single time and the same view
        // objects are both queried and filled.
        var enumerable = docs.ToArray();
        if (!enumerable.Any())
            return enumerable;
        
        await using var dbContext = new DbContext();
        var docIds = enumerable.Select(x => x.VersUid).ToArray();

        var reg = await dbContext
            .DocLetterReceiveMark
            .Where(x => docIds.Contains(x.LetterUid))
            .ToArrayAsync(ct);
        
        var user = (await dbContext
            .DocLetterParticipant
            .Where(x => docIds.Contains(x.LetterUid))
            .ToArrayAsync(ct))
            .GroupBy(x => x.LetterUid.GetValueOrDefault())
            .Select(x => new { x.Key, Elems = x })
            .ToDictionary(x => x.Key, x => x.Elems);

        var regIndex = reg.GroupBy(x => x.LetterUid.GetValueOrDefault())
            .Select(x => new { x.Key, Elems = x })
            .ToDictionary(x => x.Key, x => x.Elems);

        // The Select is deferred: views are filled only when the caller enumerates the result, and
        // again on each enumeration, with the same data.
        var result = enumerable.Select(x =>
        {
            // Participants are split by RoleTypeId: 1 is the single user, 2 are co-responsibles
            // and 4 are other participants. User is null when a letter has participants but none
            // with role 1. When a favourites user is given, all three lists are left null and only
            // the receive mark is filled.
            x.User = isFavoritesForUser is null 
                ? user.GetValueOrDefault(x.VersUid.GetValueOrDefault())?.FirstOrDefault(z => z.RoleTypeId == 1)
                : null;
            x.CoResponsibles = isFavoritesForUser is null 
                ? user.GetValueOrDefault(x.VersUid.GetValueOrDefault())?.Where(z => z.RoleTypeId == 2)
                : null;
            x.Participants = isFavoritesForUser is null 
                ? user.GetValueOrDefault(x.VersUid.GetValueOrDefault())?.Where(z => z.RoleTypeId == 4)
                : null;
            // Only the first receive mark per letter is kept, with or without a favourites user. A
            // letter with no mark gets a null ReceiveMark.
            x.ReceiveMark = regIndex.GetValueOrDefault(x.VersUid.GetValueOrDefault())?.FirstOrDefault();
            return x;
        });

        return result;
    }

    /// <summary>
    /// Wraps a single view in a one-element array and returns its filled copy; a null view is
    /// returned unchanged without a query.
    /// </summary>
    private async Task<DocLetterView?> FillLetterData(DocLetterView? doc, CancellationToken ct, Guid? isFavoritesForUser = null)
    {
        if (doc is null)
            return doc;

        var filled = await FillLetterData(new[] { doc }, ct, isFavoritesForUser);
        return filled?.First();
    }

    #region helps
    /// <summary>
    /// An empty list or one containing code 0 gives "(TRUE)". Otherwise parent codes absorb their
    /// children: 1 removes 2 to 4, 5 removes 6 to 13, and without 5, code 6 removes 7 to 9 and code
    /// 10 removes 11 to 13. Code 14 lies in none of these ranges, so it survives next to 5.
    /// </summary>
    private static string DocumentFilter(DocLetterFilter filter)
    {
        if (!filter.DocsTypes.Any() || filter.DocsTypes.Contains(0)) return $"(TRUE)";
        var types = filter.DocsTypes;
        
        // Example: [1, 3, 6, 7] loses 3 because 1 is present. Since 5 is absent, 6 then removes 7,
        // which leaves [1, 6].
        if (types.Contains(1))
        {
            types.RemoveAll(x => (x >= 2 && x <= 4));
        }
        
        if (types.Contains(5))
        {
            types.RemoveAll(x => (x >= 6 && x <= 13));
        }
        else
        {
            if (types.Contains(6))
            {
                types.RemoveAll(x => (x >= 7 && x <= 9));
            }
            if (types.Contains(10))
            {
                types.RemoveAll(x => (x >= 11 && x <= 13));
            }
        }
        
        // Each remaining code maps to one parenthesised condition. A code outside 1 to 14, such as
        // 15, throws KeyNotFoundException at the lookup below.
        var dict = new Dictionary<int, string>()
        {
            { 1, "(type_id = 2) " },
            { 2, "(type_id = 2 AND subtype_id = 1) " },
            { 3, "(type_id = 2 AND subtype_id = 2) " },
            { 4, "(type_id = 2 AND subtype_id = 4) " },
            { 5, "(type_id = 4) " },
            { 6, "(type_id = 4 AND subtype_id = 1) " },
            { 7, "(type_id = 4 AND subtype_id = 1 AND kind_id = 1) " },
            { 8, "(type_id = 4 AND subtype_id = 1 AND kind_id = 2) " },
            { 9, "(type_id = 4 AND subtype_id = 1 AND kind_id = 4) " },
            { 10, "(type_id = 4 AND subtype_id = 2) " },
            { 11, "(type_id = 4 AND subtype_id = 2 AND kind_id = 1) " },
            { 12, "(type_id = 4 AND subtype_id = 2 AND kind_id = 2) " },
            { 13, "(type_id = 4 AND subtype_id = 2 AND kind_id = 3) " },
            { 14, "(type_id = 4 AND subtype_id = 1 AND kind_id = 8) " }
        };

        // Conditions are joined in list order with OR on its own line and wrapped in outer
        // parentheses. For [1, 6] the lines are "( (type_id = 2) ", "OR ", "(type_id = 4 AND
        // subtype_id = 1) " and ") ".
        var sb = new StringBuilder("( ");
        for (var i = 0; i < types.Count; i++)
        {
            // A code listed twice, such as [6, 6], is emitted twice with an OR between the copies.
            sb.AppendLine(dict[types[i]]);
            if (i != types.Count - 1)
                sb.AppendLine("OR ");
        }

        sb.AppendLine(") ");

        return sb.ToString();
    }
    #endregion helps
}
