/*
 * Reassigns one organization to another across every version of a document by editing the
 * contract-party or letter-participant rows of each version. Versions are read along with their
 * document's type. Type id 3 updates contract parties, and every other type updates letter
 * participants. Rows are loaded as key-only stubs, attached to the context, edited, and flagged so
 * that fields reset to default are still written. All changes are saved together, and any failure
 * is logged and reported as false.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Contracts.Dto.Documents;
using Pelrinor.Sphere.Api.Contracts.Dto.FormControls;
using Pelrinor.Sphere.Api.Contracts.Enums;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.FormControls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository
{
    public partial class DocumentsRepository
    {
        /// <summary>
        /// Смена организации в документе
        /// </summary>
        /// <param name="docUid"></param>
        /// <param name="orgUid"></param>
        /// <param name="newOrgUid"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> ChangeOrgInDocument(Guid docUid, Guid orgUid, Guid newOrgUid, CancellationToken ct)
        {
            try
            {
                // Joins versions to their document on DocumentId = Id and keeps only the version
                // Uid and the document TypeId, so a document with three versions yields three rows
                // that share one TypeId.
                var versions = await _sphereContext.DocDocumentVersion
                    .AsNoTracking()
                    .Join(_sphereContext.DocDocument.AsNoTracking(), 
                        docVers => docVers.DocumentId, 
                        docs => docs.Id,
                        (docVers, docs) => new {docVers, docs})
                    .Where(x => x.docs.Uid == docUid)
                    .Select(x => new {VersUid = x.docVers.Uid, TypeId = x.docs.TypeId})
                    .ToArrayAsync(ct);
                
                // No versions means the document Uid matched nothing, so false is returned before
                // anything is attached or saved.
                if (!versions.Any())
                {
                    return false;
                }

                // In both branches only rows whose OrgUid equals orgUid are selected, so rows for
                // other organizations in the same version stay untouched.
                foreach (var docVersion in versions)
                {
                    //Для договора
                    if (docVersion.TypeId == 3)
                    {
                        //Организации в договорёностях
                        var parties = await _sphereContext.DocContractParty.AsNoTracking()
                            .Where(x => x.ContractUid == docVersion.VersUid && x.OrgUid == orgUid)
                            .Select(x => new DocContractParty() { Uid = x.Uid, Id = x.Id})
                            .ToArrayAsync(ct);
                        
                        //Меняем организацию
                        if (parties.Any())
                        {
                            // Attaching tracks the stubs as unchanged, using the values they were
                            // built with, so later edits are compared against those values rather
                            // than against the stored row.
                            _sphereContext.AttachRange(parties);
                            parties.AsParallel().ForAll(party =>
                            {
                                party.OrgUid = newOrgUid;
                                // Writing default onto a stub that already holds default leaves
                                // nothing to detect, which is why these fields are flagged as
                                // modified below.
                                party.PersonUid = default;
                                party.PersonGroupUid = default;
                                party.EditedBy = UserUid;
                                party.EditedDate = DateTime.Now;
                            });
                            foreach (var party in parties)
                            {
                                var entry = _sphereContext.Entry(party);
                                // Without these flags the update would leave PersonUid and
                                // PersonGroupUid out, and the old person and group would remain in
                                // the database.
                                entry.Property(x => x.PersonUid).IsModified = true;
                                entry.Property(x => x.PersonGroupUid).IsModified = true;
                            }
                        }
                    }
                    //Для письма^
                    else
                    {
                        //Участники письма
                        var letterParticipants = await _sphereContext.DocLetterParticipant.AsNoTracking()
                            .Where(x => x.LetterUid == docVersion.VersUid && x.OrgUid == orgUid)
                            .Select(x => new DocLetterParticipant() {Uid = x.Uid, Id = x.Id})
                            .ToArrayAsync(ct);
                        
                        //Меняем организацию
                        if (letterParticipants.Any())
                        {
                            _sphereContext.AttachRange(letterParticipants);
                            letterParticipants.AsParallel().ForAll(participant =>
                            {
                                participant.OrgUid = newOrgUid;
                                participant.PersonUid = default;
                                participant.PersonGroupUid = default;
                                participant.StampedPerson = default;
                                participant.EditedBy = UserUid;
                                participant.EditedDate = DateTime.Now;
                                participant.CopyType = (int)EnumDocLetterParticipantCopyType.None;
                                participant.DocUid = default;
                                participant.DocVersionUid = default;
                                participant.DocObjectUid = default;
                            });
                            // Every field reset to default above is flagged so that it is written,
                            // and so is CopyType in case None equals the stub's initial value.
                            foreach (var participant in letterParticipants)
                            {
                                var entry = _sphereContext.Entry(participant);
                                entry.Property(x => x.PersonUid).IsModified = true;
                                entry.Property(x => x.PersonGroupUid).IsModified = true;
                                entry.Property(x => x.StampedPerson).IsModified = true;
                                entry.Property(x => x.CopyType).IsModified = true;
                                entry.Property(x => x.DocUid).IsModified = true;
                                entry.Property(x => x.DocVersionUid).IsModified = true;
                                entry.Property(x => x.DocObjectUid).IsModified = true;
                            }
                        }
                    }
                }
                
                // A single save writes the updates for all versions. If no rows matched in any
                // version there is nothing to write, and true is still returned.
                await _sphereContext.SaveChangesAsync(ct);

                return true;
            }
            catch (Exception e)
            {
                // Every exception ends here, cancellation included, so a caller gets the same
                // false for a missing document as for a failed update.
                _logger.LogError(e, "Ошибка изменения организации документа");
                return false;
            }
        }
    }
}
