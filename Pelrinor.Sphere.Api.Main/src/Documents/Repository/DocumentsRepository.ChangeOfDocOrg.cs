/*
 * Moves a document's participants from one organisation to another and returns whether the move
 * was saved. Every version of the document with the given Uid is read, and each version is routed
 * by type: contracts update their contract parties, and all other types update their letter
 * participants whose OrgUid equals orgUid. Rows are changed through stub entities attached to the
 * shared context, with only the chosen properties marked modified. Contacts copied into the new
 * organisation are added to the same context, so one SaveChangesAsync at the end writes all of it.
 * Any exception is logged and turned into false.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.Documents.Repository;

/// <summary>
/// Репозиторий документов.
/// </summary>
public partial class DocumentsRepository
{
    /// <summary>
    /// Изменение организации документа.
    /// </summary>
    /// <param name="docUid">Уникальный идентификатор документа.</param>
    /// <param name="orgUid">Идентификатор организации-фильтра.</param>
    /// <param name="newOrgUid">Идентификатор новой организации.</param>
    /// <param name="newPersonUid">Идентификатор новой персоны.</param>
    /// <param name="ct">Токен отмены.</param>
    /// <returns>Признак изменения организации.</returns>
    public async Task<bool> ChangeOfDocOrg(Guid? docUid, Guid orgUid, Guid newOrgUid, Guid? newPersonUid, CancellationToken ct)
    {
        try
        {
            // Only the version Uid and the document type are loaded, which is all the branch below
            // needs.
            var docVersions = await
                (from
                 docVers in _sphereContext.DocDocumentVersion.AsNoTracking()
                 join docs in _sphereContext.DocDocument.AsNoTracking() on docVers.DocumentId equals docs.Id
                 where docs.Uid == docUid
                 select new { VersUid = docVers.Uid, docs.TypeId }).ToArrayAsync(ct);

            // A document with no versions returns false before anything is saved.
            if (!docVersions.Any())
                return false;

            foreach (var docVersion in docVersions)
            {
                // Contracts are handled through contract parties; every other type through
                // letter participants.
                if (docVersion.TypeId == (int)DocumentTypeEnum.Contract)
                {
                    // The projection builds a new stub carrying only the key fields and the new
                    // OrgUid, so its other properties hold default values.
                    var contractParticipants = await _sphereContext.DocContractParty.AsNoTracking()
                        .Where(x => x.ContractUid == docVersion.VersUid && x.OrgUid == orgUid)
                        .Select(x => new DocContractParty
                        {
                            Uid = x.Uid,
                            Id = x.Id,
                            OrgUid = newOrgUid
                        }).ToArrayAsync(ct);
                    if (contractParticipants.Any())
                    {
                        // Attached stubs start as Unchanged. Marking only OrgUid as modified makes
                        // the update write that one column and leaves the stub's default values
                        // out of it.
                        _sphereContext.AttachRange(contractParticipants);
                        foreach (var x in contractParticipants)
                        {
                            _sphereContext.Entry(x).Property(y => y.OrgUid).IsModified = true;
                        }
                    }
                }
                else
                {
                    // EmployeeUid is kept in the stub so the current contact can be looked up for
                    // replication.
                    var letterParticipants = await _sphereContext.DocLetterParticipant.AsNoTracking()
                        .Where(x => x.LetterUid == docVersion.VersUid && x.OrgUid == orgUid)
                        .Select(x => new DocLetterParticipant { Uid = x.Uid, Id = x.Id, EmployeeUid = x.EmployeeUid })
                        .ToArrayAsync(ct);
                    if (letterParticipants.Any())
                    {
                        // The stubs are attached before they are changed, so the IsModified flags
                        // set below decide which columns are written.
                        _sphereContext.AttachRange(letterParticipants);

                        foreach (var party in letterParticipants)
                        {
                            // If no contact is found, employee stays null and only the
                            // participant's OrgUid changes.
                            CrmPartnerUser employee = null;

                            // When no new person is given, the participant's current contact is
                            // copied into the new organisation.
                            if (!newPersonUid.HasValue)
                            {
                                //репликация оепратора из старой организации в новую, если работа идет с новой организацией
                                var oldPerson = await _sphereContext.CrmPartnerUser.AsNoTracking().FirstOrDefaultAsync(p => p.Uid == party.EmployeeUid, ct);
                                if (oldPerson is not null)
                                {
                                    // A contact counts as already present in the new organisation
                                    // only if all of these fields match exactly; any difference
                                    // creates another copy.
                                    // Copies added earlier in this loop are not saved yet, so
                                    // the tracked ones are searched before the database.
                                    Expression<Func<CrmPartnerUser, bool>> sameContact = p =>
                                        p.PartnerUid == newOrgUid &&
                                        p.Firstname == oldPerson.Firstname &&
                                        p.Lastname == oldPerson.Lastname &&
                                        p.Middlename == oldPerson.Middlename &&
                                        p.JobRole == oldPerson.JobRole &&
                                        p.Displaytxt == oldPerson.Displaytxt;
                                    // For example, if two participants point to the same old
                                    // contact, the first pass adds a copy and the second finds it
                                    // in Local. Only one copy is then saved.
                                    employee = _sphereContext.CrmPartnerUser.Local.AsQueryable().FirstOrDefault(sameContact)
                                        ?? await _sphereContext.CrmPartnerUser.AsNoTracking().FirstOrDefaultAsync(sameContact, ct);
                                    if (employee is null)
                                    {
                                        // AddAsync tracks the copy as Added. Its Uid is created
                                        // here, so the participant can point to it before anything
                                        // is saved.
                                        var entry = await _sphereContext.CrmPartnerUser.AddAsync(new()
                                        {
                                            Comment = oldPerson.Comment,
                                            Contacts = oldPerson.Contacts,
                                            Displaytxt = oldPerson.Displaytxt,
                                            Firstname = oldPerson.Firstname,
                                            JobRole = oldPerson.JobRole,
                                            Lastname = oldPerson.Lastname,
                                            Middlename = oldPerson.Middlename,
                                            Name = oldPerson.Name,
                                            PartnerUid = newOrgUid,
                                            Uid = Guid.NewGuid()
                                        }, ct);
                                        employee = entry.Entity;
                                    }
                                }
                            }
                            else
                            {
                                // An explicitly given person is used as found. If no row matches,
                                // employee is null.
                                employee = await _sphereContext.CrmPartnerUser.AsNoTracking().FirstOrDefaultAsync(p => p.Uid == newPersonUid, ct);
                            }

                            if (employee is not null)
                            {
                                party.EmployeeUid = employee.Uid;

                                _sphereContext.Entry(party).Property(x => x.EmployeeUid).IsModified = true;

                                // The participant's stored name is taken from the contact's
                                // Displaytxt.
                                party.EmployeeName = employee.Displaytxt;

                                _sphereContext.Entry(party).Property(x => x.EmployeeName).IsModified = true;
                            }

                            // OrgUid is changed whether or not a contact was resolved.
                            party.OrgUid = newOrgUid;

                            _sphereContext.Entry(party).Property(x => x.OrgUid).IsModified = true;
                        }
                    }
                }
            }

            // One save writes the attached updates and the added contacts together. If it throws,
            // control goes to the catch below.
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Ошибка изменения организации документа");
            // default here is false, so a caller sees the same result for a failure as for a
            // missing document. Entities attached or added before the failure stay tracked in the
            // shared context.
            return default;
        }
    }
}
