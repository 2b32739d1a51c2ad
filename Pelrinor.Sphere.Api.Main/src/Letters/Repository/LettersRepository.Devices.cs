/*
 * Reads letter-like records for UI lists and returns one page of DocLetterView objects, each built
 * inside the database query by a Select projection rather than by loading whole entities.
 * GetDocLettersForDevice starts from directives in the Sent or Approved state. It narrows them to
 * the caller's current device and, depending on directiveType, to those linked to the caller or
 * the users the delegation service returns. GetIncomingStatements starts from contact rows instead
 * and keeps incoming letters where the caller is named directly as a recipient. Both methods page
 * with the same formula, sort newest first and only read through Context, so they can be called in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Models.Data;
using Pelrinor.Sphere.Api.Data.Models.Enums;
using Pelrinor.Sphere.Api.Main.Controllers.DocLetter.Dto;
using Pelrinor.Sphere.Api.Main.Controllers.DocLetter.Profile;
using Pelrinor.Sphere.Api.Main.Services.Authentication;
using Pelrinor.Sphere.Api.Main.Services.DocLetters.Query;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    /// <summary>
    /// Репозиторий для писем. Используется только на UI
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Получить письма УД/УО для перечисленных устройств (добавлено для устройства согласования)
        /// </summary>
        /// <param name="filter">Фильтр ЭДО УД/УО</param>
        /// <param name="directiveType">Тип документа УД/УО для отбора. если насть тукущая обработка только своих УД УО. Если нет то все УД/УО устройства</param>
        /// <param name="onControl">Поле за отметка (для сохд В1.7)</param>
        /// <param name="isDone">Отчет об исполнении (для сохд В1.7)</param>
        /// <param name="userUid">Пользователь - его делегатов авторизуем</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Письма УД/УО</returns>
        public async Task<IEnumerable<DocLetterView>> GetDocLettersForDevice(DocLetterFilter filter, int? directiveType, bool? onControl, bool? isDone, Guid userUid, CancellationToken ct)
        {
            // Resolves the uids of the users returned for the caller by the delegation service,
            // keeping only the Uid. The sequence is used later with Contains, which EF Core turns
            // into an IN list, for directiveType values 1 and 2 only.
            var userIds = (await _delegation.GetDelegatedUsersFromModels(userUid)).Select(q=>q.Uid);
            // Looks up the caller's current device. If no user row matches userUid, or the user
            // has no current device, the result is null and the device branch below is skipped
            // entirely.
            var deviceId = await Context.Users.Where(x => x.Uid == userUid).Select(s => s.CurrentDeviceId).FirstOrDefaultAsync();
            // получаем УД УО
            var query = this.Context.Directives
            .Where(x => x.State == DocState.Sent || x.State == DocState.Approved);
            // если нет, то  там устройство<br/>
            if(deviceId!=null)
            {
                // Keeps only directives issued by the caller's current device. This branch is also
                // the only place directiveType is applied, so with no current device every Sent or
                // Approved directive of the required kind stays in the query, whatever
                // directiveType is.
                query = query
                .Where(x => x.IssuingDevice.Id == deviceId);
                // A value of 1 keeps directives authored by one of the resolved users, and 2 keeps
                // those where one of them is the resolving or assigned user. Null or any other
                // number adds no user condition, leaving all of the device's directives.
                if (directiveType == 1)
                {
                    // назначенные документы - разработчику документа
                    query = query.Where(x => userIds.Contains(x.IssuingAuthorId));
                }
                else if (directiveType == 2)
                {
                    // входящие УД
                    query = query.Where(x => userIds.Contains(x.ResolvedUserId) || userIds.Contains(x.AssignedUserId));
                }
            }
            // The directive-kind condition sits outside the device branch, so it applies whether
            // or not a device was found.
            query=query.Where(x => x.DirectiveKind == DirectiveKindsType.ForOdd);
            // Adds whatever conditions ApplyLetterFilter derives from the filter. It runs before
            // sorting and paging, so the page is cut from the filtered set and not the other way
            // round.
            query=query.ApplyLetterFilter(filter)
                ;

            // Sorting by registration date and then by registration number gives a stable order
            // when several directives share a date, which keeps pages from overlapping or skipping
            // rows. Paging example: with Page 3 and PageSize 20, Skip(40) then Take(20) returns
            // rows 41 to 60. In the projection, LetterContacts flattens the contacts of every
            // contact group into one list, while Letter.LetterContactGroups keeps the same
            // contacts nested under their groups. The ct token is passed only to this final
            // ToListAsync call.
            var data = await query
                .OrderByDescending(x=>x.RegistrationDate)
                .ThenByDescending(q=>q.RegistrationNumber)
                .Skip((filter.Page-1) * filter.PageSize)
                .Take(filter.PageSize)
                .Select(x => new DocLetterView
                {
                    Id=x.Id,
                    Uid = x.Uid,
                    Name = x.Name,
                    RegistrationNumber=x.RegistrationNumber,
                    CreatedAt= x.RegistrationDate
                                ,
                    Files = x.Files.Select(fs => new FileModel
                    {
                        Id = fs.Id,
                        UploadName = fs.UploadName,
                        UploadedAt = fs.UploadedAt,
                        Length = fs.Length
                    }),
                    LetterContacts =x.LetterContactGroups.SelectMany(x => x.Contacts)
                                    .Select(contact => new AddresseView
                                    {
                                        Id= contact.Id,
                                        Contact = contact.Contact,
                                        ContactReadAt=contact.ContactReadAt,
                                        ContactReadBySignatoryAt=contact.ContactReadBySignatoryAt,
                                        ContactType=contact.ContactType,
                                        Letter = contact.LetterContactGroup.Letter.Uid,
                                        LetterContactGroup = contact.LetterContactGroup.Uid
                                    }),
                    Letter = new DocLetterFullView
                    {
                        Id=x.Id,
                        Uid = x.Uid,
                        Name = x.Name,
                        RegistrationNumber = x.RegistrationNumber,
                        CreatedAt = x.RegistrationDate
                                ,
                        Files = x.Files.Select(fs => new FileModel
                        {
                            Id = fs.Id,
                            UploadName = fs.UploadName,
                            UploadedAt = fs.UploadedAt,
                            Length = fs.Length
                        }),
                        Note = x.Note,
                        // группы контактов     
                        LetterContactGroups = x.LetterContactGroups
                                                .Select(contactGroup => new DocLetterContactGroupView
                                                {
                                                    Id= contactGroup.Id,
                                                    Uid=contactGroup.Uid,
                                                    ToArchive=contactGroup.ToArchive,
                                                    ControlMark=contactGroup.ControlMark,
                                                    CreatedAt=contactGroup.CreatedAt,
                                                    AskForConfirmation=contactGroup.AskForConfirmation,
                                                    ConfirmationDate=contactGroup.ConfirmationDate,
                                                    SendToWorkflow=contactGroup.SendToWorkflow,
                                                    WorkflowKind=contactGroup.WorkflowKind,
                                                    Letter=contactGroup.Letter.Uid,
                                                    Contacts=contactGroup.Contacts.Select(contact => new AddresseView
                                                    {
                                                        Id = contact.Id,
                                                        Contact = contact.Contact,
                                                        ContactReadAt = contact.ContactReadAt,
                                                        ContactReadBySignatoryAt = contact.ContactReadBySignatoryAt,
                                                        ContactType = contact.ContactType,
                                                        Letter = contact.LetterContactGroup.Letter.Uid,
                                                        LetterContactGroup = contact.LetterContactGroup.Uid
                                                    })
                                                })
                    }
                })
                .ToListAsync(ct);
            // Returns the materialised list typed as IEnumerable; when nothing matches, it is an
            // empty list, not null.
            return data;

        }
        /// <summary>
        /// Получить письма УД/УО для перечисленных устройств (добавлено для устройства согласования)
        /// </summary>
        /// <param name="filter">Фильтр ЭДО УД/УО</param>
        /// <param name="directiveType">Тип документа УД/УО для отбора. если насть тукущая обработка только своих УД УО. Если нет то все УД/УО устройства</param>
        /// <param name="onControl">Поле за отметка (для сохд В1.7)</param>
        /// <param name="isDone">Отчет об исполнении (для сохд В1.7)</param>
        /// <param name="userUid">Пользователь - его делегатов авторизуем</param>
        /// <param name="ct">Токен отмены</param>
        /// <returns>Письма УД/УО</returns>
        public async Task<IEnumerable<DocLetterView>> GetIncomingStatements(DocLetterFilter filter, int? directiveType, bool? onControl, bool? isDone, Guid userUid, CancellationToken ct)
        {

            // The query starts from contact rows rather than from letters, so the filter, the
            // conditions and the paging all count contact entries. If the caller is a recipient in
            // more than one contact entry of the same letter, that letter appears once per entry.
            // Only entries where ContactUid is the caller count here; unlike
            // GetDocLettersForDevice, delegated users are not considered. Ordering is by letter
            // registration date and then registration number, both descending. The third key,
            // ContactReadAt == null, sorts descending, so true comes before false and unread
            // entries come first, but only among entries that tie on both date and number. Paging
            // uses the same formula as the method above, so Page 2 with PageSize 10 skips 10
            // entries. In the projection, LetterContacts holds only the contacts of the matched
            // entry's own contact group, whereas Letter.LetterContactGroups lists every group of
            // the letter.
            var data = await this.Context.LetterContacts
            .ApplyLetterFilter(filter)
            .Where(x => x.ContactType == LetterContactType.Recipient && x.LetterContactGroup.Letter.DocLetterType == DocLetterTypeEnum.Incoming)
                //direct recipient
            .Where(x => x.ContactUid == userUid)
            .OrderByDescending(x=>x.LetterContactGroup.Letter.RegistrationDate)
            .ThenByDescending(q=>q.LetterContactGroup.Letter.RegistrationNumber)
            .ThenByDescending(q=>q.ContactReadAt==null)
            .Skip((filter.Page - 1) * filter.PageSize)
            .Take(filter.PageSize)
            .Select(x => new DocLetterView
            {
                Id = x.LetterContactGroup.Letter.Id,
                Uid = x.LetterContactGroup.Letter.Uid,
                Name = x.LetterContactGroup.Letter.Name,
                RegistrationNumber = x.LetterContactGroup.Letter.RegistrationNumber,
                CreatedAt = x.LetterContactGroup.Letter.RegistrationDate
                ,
                Files = x.LetterContactGroup.Letter.Files.Select(fs => new FileModel
                {
                    Id = fs.Id,
                    UploadName = fs.UploadName,
                    UploadedAt = fs.UploadedAt,
                    Length = fs.Length
                }),
                LetterContacts = x.LetterContactGroup.Contacts.Select(contact => new AddresseView
                {
                    Id = contact.Id,
                    Contact = contact.Contact,
                    ContactReadAt = contact.ContactReadAt,
                    ContactReadBySignatoryAt = contact.ContactReadBySignatoryAt,
                    ContactType = contact.ContactType,
                    Letter = contact.LetterContactGroup.Letter.Uid,
                    LetterContactGroup = contact.LetterContactGroup.Uid
                }),
                Letter = new DocLetterFullView
                {
                    Id = x.LetterContactGroup.Letter.Id,
                    Uid = x.LetterContactGroup.Letter.Uid,
                    Name = x.LetterContactGroup.Letter.Name,
                    RegistrationNumber = x.LetterContactGroup.Letter.RegistrationNumber,
                    CreatedAt = x.LetterContactGroup.Letter.RegistrationDate
                    ,
                    Files = x.LetterContactGroup.Letter.Files.Select(fs => new FileModel
                    {
                        Id = fs.Id,
                        UploadName = fs.UploadName,
                        UploadedAt = fs.UploadedAt,
                        Length = fs.Length
                    }),
                    Note = x.LetterContactGroup.Letter.Note,
                    // группы контактов     
                    LetterContactGroups = x.LetterContactGroup.Letter.LetterContactGroups
                                                .Select(contactGroup => new DocLetterContactGroupView
                                                {
                                                    Id = contactGroup.Id,
                                                    Uid = contactGroup.Uid,
                                                    ToArchive = contactGroup.ToArchive,
                                                    ControlMark = contactGroup.ControlMark,
                                                    CreatedAt = contactGroup.CreatedAt,
                                                    AskForConfirmation = contactGroup.AskForConfirmation,
                                                    ConfirmationDate = contactGroup.ConfirmationDate,
                                                    SendToWorkflow = contactGroup.SendToWorkflow,
                                                    WorkflowKind = contactGroup.WorkflowKind,
                                                    Letter = contactGroup.Letter.Uid,
                                                    Contacts = contactGroup.Contacts.Select(contact => new AddresseView
                                                    {
                                                        Id = contact.Id,
                                                        Contact = contact.Contact,
                                                        ContactReadAt = contact.ContactReadAt,
                                                        ContactReadBySignatoryAt = contact.ContactReadBySignatoryAt,
                                                        ContactType = contact.ContactType,
                                                        Letter = contact.LetterContactGroup.Letter.Uid,
                                                        LetterContactGroup = contact.LetterContactGroup.Uid
                                                    })
                                                })
                }
            })
            .ToListAsync(ct);
            // Returns the page as a list; if the caller is not a direct recipient of any matching
            // incoming letter, the list is empty.
            return data;

        }
    }
}
