/*
 * Serves as the entry point to the labor-protection area. Most members forward their arguments to
 * one of two repositories and return what it returns: one repository handles employees,
 * departments, SOUT, training and 1C changes, and the other handles PMO lists and PMO records. A
 * few members add work of their own. Referral documents are rendered from a Word template through
 * the template file service, singly or packed into a zip. SOUT list reads are narrowed to the org
 * branches the caller's roles may read, found through the roles service. 1C events carry a JSON
 * body that is parsed here and replayed change by change through repository handlers.
 */
using System.IO.Compression;
using System.Text.Json;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.PmoPso;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Departments.Domains;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files;
using Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;
using Pelrinor.Sphere.Api.Main.Services.Roles;

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection
{
    /// <summary>
    /// Сервис охраны труда: сотрудники, подразделения и площадки, списки ПМО и ПМО, СОУТ и права на
    /// неё, журнал изменений, обучение сотрудников, события 1С. Каждый член передаёт работу методу
    /// репозитория, который её делает.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class LaborProtectionService
    {
        /// <summary>
        /// Файл шаблона направления на ПМО в папке шаблонов документов
        /// </summary>
        public const string PmoReferralTemplateFile = nameof(LaborProtectionTemplateTypeEnum.PmoReferral) + ".docx";

        /// <summary>
        /// Repository for users, departments, org branches, SOUT and its rights, the change log,
        /// training and the 1C handlers.
        /// </summary>
        private readonly LaborProtectionRepository _repository;
        /// <summary>
        /// Repository for PMO lists, their snapshots, PMO records and factors, and the PMO looked
        /// up by employment for referrals.
        /// </summary>
        private readonly LpPmoRepository _pmoRepository;
        /// <summary>
        /// Used only to find a user's roles when resolving SOUT rights.
        /// </summary>
        private readonly RolesService _rolesService;
        /// <summary>
        /// Renders PmoReferralTemplate models into referral documents.
        /// </summary>
        private readonly TemplatesFilesService _templatesFilesService;
        /// <summary>
        /// Used only by ReadAction, when a 1C event body cannot be parsed.
        /// </summary>
        private readonly ILogger<LaborProtectionService> _logger;

        public LaborProtectionService(LaborProtectionRepository repository, LpPmoRepository pmoRepository,
            RolesService rolesService, TemplatesFilesService templatesFilesService, ILogger<LaborProtectionService> logger)
        {
            _repository = repository;
            _pmoRepository = pmoRepository;
            _rolesService = rolesService;
            _templatesFilesService = templatesFilesService;
            _logger = logger;
        }

        #region Users

        public async Task<LpUser?> GetUserById(int userId, CancellationToken ct = default) =>
            await _repository.GetLpUserByUserIdAsync(userId, ct);

        public async Task<LpUserEmploymentView?> GetUserViewById(int userId, CancellationToken ct = default) =>
            await _repository.GetLpUserEmploymentByUserIdAsync(userId, ct);

        public async Task<IEnumerable<LpUser>?> GetUsersLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetPmoListAsync(args, ct);

        public async Task<IEnumerable<LpUserEmploymentView>?> GetUsersViewLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetPmoListViewAsync(args, ct);

        #endregion

        #region Departments and org branches

        public async Task<LpDepartment?> GetDepartmentById(int departmentId, CancellationToken ct = default) =>
            await _repository.GetDepartmentById(departmentId, ct);

        public async Task<IEnumerable<LpDepartment>?> GetDepartmentsForList(int listId, CancellationToken ct = default) =>
            await _repository.GetDepartmentsOfList(listId, ct);

        /// <summary>
        /// The answer is nullable, so a caller must handle null separately from false.
        /// </summary>
        public async Task<bool?> IsUserInList(int listId, Guid userUid, CancellationToken ct = default) =>
            await _repository.PmoDepartmentsContains(listId, userUid, ct);

        public async Task<IEnumerable<LpDepartment>?> GetNotIncludedDepartmentsForUser(Guid userUid, CancellationToken ct = default) =>
            await _repository.GetDepartments(userUid, ct);

        public async Task<IEnumerable<LpDepartment>?> GetNotIncludedDepartmentsLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetData(args, ct);

        public async Task<LpOrgBranch?> GetOrgBranch(int orgBranchId, CancellationToken ct = default) =>
            await _repository.GetOrgBranchInfo(orgBranchId, ct);

        /// <summary>
        /// A null pattern is passed on as an empty string. Offset goes before limit in the
        /// repository call, the reverse of this method's parameter order.
        /// </summary>
        public async Task<IEnumerable<LpOrgBranch>?> SearchOrgBranches(string searchPattern, int? limit, int? offset, CancellationToken ct = default) =>
            await _repository.SearchBranchAddressAsync(searchPattern ?? string.Empty, offset, limit, ct);

        #endregion

        #region PMO lists

        /// <summary>
        /// A null department set becomes an empty array, so the repository receives an empty
        /// sequence rather than null.
        /// </summary>
        public async Task<LpPmoListView?> CreateList(IEnumerable<LpDepartment> departments, string name, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.SendListAsync(userUid, name, departments ?? Array.Empty<LpDepartment>(), ct);

        /// <summary>
        /// Unlike CreateList, pmos is forwarded exactly as given.
        /// </summary>
        public async Task<int?> SubmitList(IEnumerable<LpPmo> pmos, string name, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.AddPmoList(name, userUid, pmos, ct);

        public async Task<LpPmoListView?> GetList(int listId, CancellationToken ct = default) =>
            await _pmoRepository.GetList(listId, ct);

        public async Task<IEnumerable<LpPmoListView>?> GetListsLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.GetListsAsync(userUid, args, ct);

        public async Task<int?> GetListsLazyCount(LazyLoadArgs args, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.GetListCount(userUid, args, ct);

        public async Task<LpPmoListView?> UpdatePmoList(LpPmoList list, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.EditList(list, userUid, ct);

        public async Task<IEnumerable<LpPmoListSnapshot>?> GetPmoListSnapshotsLazy(LazyLoadArgs args, int listId, CancellationToken ct = default) =>
            await _pmoRepository.GetPartOfSnapshotListAsync(listId, args, ct);

        public async Task<int?> GetPmoListSnapshotsLazyCount(LazyLoadArgs args, int listId, CancellationToken ct = default) =>
            await _pmoRepository.GetCountPartOfSnapshotListAsync(listId, args, ct);

        public async Task<IEnumerable<LpPmoSnapshot>?> GetPmoSnapshotsForList(int listSnapshotId, CancellationToken ct = default) =>
            await _pmoRepository.GetPmoSnapshotsAsync(listSnapshotId, ct);

        public async Task<int?> RejectListsByFilter(LazyLoadArgs args, CancellationToken ct = default) =>
            await _pmoRepository.RejectListsByFilter(args, ct);

        /// <summary>
        /// A null id array becomes an empty one before it reaches the repository.
        /// </summary>
        public async Task<int?> RejectLists(int[] ids, CancellationToken ct = default) =>
            await _pmoRepository.RejectLists(ids ?? Array.Empty<int>(), ct);

        public async Task<bool?> RemovePmoList(int listId, CancellationToken ct = default) =>
            await _pmoRepository.DeleteList(listId, ct);

        public async Task<bool?> HasPmoForDepartment(int departmentId, CancellationToken ct = default) =>
            await _pmoRepository.ExistsDepartmentInList(departmentId, ct);

        public async Task<LpDepartment?> AddDepartmentToList(int departmentId, int listId, CancellationToken ct = default) =>
            await _pmoRepository.AddDepartmentToList(departmentId, listId, ct);

        /// <summary>
        /// Only the department id is passed, with no list id.
        /// </summary>
        public async Task<bool?> RemoveDepartmentFromList(int departmentId, CancellationToken ct = default) =>
            await _pmoRepository.DeleteDepartmentFromList(departmentId, ct);

        #endregion

        #region PMO

        public async Task<IEnumerable<LpPmoView>?> GetPmoLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            await _pmoRepository.GetPmoAsync(args, ct);

        public async Task<IEnumerable<LpPmoView>?> GetPmoForList(int listId, CancellationToken ct = default) =>
            await _pmoRepository.GetPmoFactListAsync(listId, ct);

        /// <summary>
        /// Количество активных ПМО; репозиторий считает их по трудоустройствам, isUnique он не принимает
        /// </summary>
        public async Task<int?> GetPmoCount(LazyLoadArgs args, bool? isUnique, CancellationToken ct = default) =>
            await _pmoRepository.GetPmoCountByUserIdAsync(args, ct);

        /// <summary>
        /// userUid is accepted but not passed to the repository.
        /// </summary>
        public async Task<LpPmoView?> AddPmo(LpPmo item, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.AddAsync(item, ct);

        /// <summary>
        /// Строка списка без ПМО (пустая) получает ПМО, ПМО строки изменяется
        /// </summary>
        public async Task<LpPmoView?> AddOrUpdatePmo(LpPmoView item, Guid userUid, CancellationToken ct = default) =>
            item.Id is null ? await _pmoRepository.AddAsync((LpPmo)item, ct) : await _pmoRepository.EditPmo(item, userUid, ct);

        /// <summary>
        /// This is the same edit path that AddOrUpdatePmo takes when the view already has an Id.
        /// </summary>
        public async Task<LpPmoView?> UpdatePmo(LpPmoView item, Guid userUid, CancellationToken ct = default) =>
            await _pmoRepository.EditPmo(item, userUid, ct);

        public async Task<bool?> RemovePmo(int pmoId, CancellationToken ct = default) =>
            await _pmoRepository.DeletePmo(pmoId, ct);

        public async Task<IEnumerable<LpPmoFactor>?> GetPmoFactors(CancellationToken ct = default) =>
            await _pmoRepository.GetPmoFactorListAsync(ct);

        public async Task<LpPmoFactor?> AddPmoFactor(LpPmoFactor item, CancellationToken ct = default) =>
            await _pmoRepository.AddPmoFactor(item, ct);

        public async Task<LpPmoFactor?> UpdatePmoFactor(LpPmoFactor item, CancellationToken ct = default) =>
            await _pmoRepository.EditPmoFactor(item, ct);

        /// <summary>
        /// factorId may be null; it goes to the repository unchanged.
        /// </summary>
        public async Task<bool> RemovePmoFactor(int? factorId, CancellationToken ct = default) =>
            await _pmoRepository.DeleteFactorAsync(factorId, ct);

        /// <summary>
        /// Направление на ПМО сотрудника (PDF)
        /// </summary>
        public async Task<Stream?> GetPmoReferral(int employmentId, SecUser user, CancellationToken ct = default)
        {
            // The repository looks up the PMO by employment id. If there is none, there is nothing
            // to render and null is returned.
            var pmo = await _pmoRepository.GetPmoAsync(employmentId, ct);
            if (pmo is null)
                return null;

            // A single referral carries index number "1". The caller's display text is placed in
            // the template model, and the resulting stream comes from the template file service.
            return await _templatesFilesService.CreateDocument(new PmoReferralTemplate(pmo, user.Displaytxt, "1"), PmoReferralTemplateFile, ct);
        }

        /// <summary>
        /// Направления на ПМО сотрудников в zip-архиве, по файлу на сотрудника; null, если нет ни одного
        /// </summary>
        public async Task<Stream?> GetPmoReferrals(IEnumerable<int> employmentIds, SecUser user, CancellationToken ct = default)
        {
            var zip = new MemoryStream();
            // count tracks referrals actually written and also numbers them, so skipped
            // employments leave no gaps. For ids 10, 11 and 12 where 11 has no PMO, the entries
            // are numbered 1 and 2.
            var count = 0;
            // leaveOpen is true, so disposing the ZipArchive writes the central directory without
            // closing zip, which stays usable afterwards.
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                // A null id sequence is treated as empty, which ends in a null result.
                foreach (var employmentId in employmentIds ?? Array.Empty<int>())
                {
                    var pmo = await _pmoRepository.GetPmoAsync(employmentId, ct);
                    if (pmo is null)
                        continue;

                    // The index is taken before the document is created, and count rises only
                    // after the entry is written. A render that returns null therefore passes its
                    // number on to the next employment.
                    var indexNumber = (count + 1).ToString();
                    // Each rendered document is disposed at the end of its loop pass, after it has
                    // been copied into the archive.
                    await using var referral = await _templatesFilesService.CreateDocument(new PmoReferralTemplate(pmo, user.Displaytxt, indexNumber), PmoReferralTemplateFile, ct);
                    if (referral is null)
                        continue;

                    // The entry name is the index, last, first and middle name separated by
                    // spaces, with .pdf appended. A null middle name leaves a space before the
                    // extension.
                    var entry = archive.CreateEntry($"{indexNumber} {pmo.UserLastName} {pmo.UserFirstName} {pmo.UserMiddleName}.pdf");
                    await using (var entryStream = entry.Open())
                        await referral.CopyToAsync(entryStream, ct);
                    count++;
                }
            }

            // If no referral was written, null is returned instead of an empty archive.
            if (count == 0)
                return null;

            // The stream is rewound after the archive is disposed, so the caller reads it from the
            // start.
            zip.Position = 0;
            return zip;
        }

        /// <summary>
        /// Направления на ПМО сотрудников, отобранных фильтрами списка ПМО
        /// </summary>
        public async Task<Stream?> GetPmoReferralsForFilter(LazyLoadArgs args, SecUser user, CancellationToken ct = default)
        {
            // A fresh LazyLoadArgs carries over only the filters and sort of args. Its other
            // members, paging included, keep their defaults, and a null args leaves filters and
            // sort null as well.
            var pmos = await _pmoRepository.GetPmoAsync(new LazyLoadArgs { Filters = args?.Filters, SortField = args?.SortField, SortOrder = args?.SortOrder }, ct);
            if (pmos is null)
                return null;

            // Employments without an id become 0 here and are then looked up like any other id.
            return await GetPmoReferrals(pmos.Select(x => x.EmploymentId.GetValueOrDefault()).ToArray(), user, ct);
        }

        #endregion

        #region SOUT

        /// <summary>
        /// Площадки, СОУТ которых пользователь может читать по правам своих ролей
        /// </summary>
        private async Task<IEnumerable<int>> GetOrgBranchesForUser(Guid userUid, CancellationToken ct) =>
            (await GetSoutRightsForUser(userUid, ct))?.Where(x => x.CanRead).Select(x => x.OrgBranch.Id).ToArray()
            ?? Array.Empty<int>();

        /// <summary>
        /// The SOUT list, count and totals are narrowed to the org branches the user may read. If
        /// the user has no roles or no readable branch, the repository gets an empty set.
        /// </summary>
        public async Task<IEnumerable<LpSoutView>?> GetSoutLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct = default) =>
            await _repository.GetLpSoutViewsAsync(await GetOrgBranchesForUser(userUid, ct), args, ct);

        public async Task<int?> GetSoutCount(LazyLoadArgs args, Guid userUid, CancellationToken ct = default) =>
            await _repository.GetSoutsCountFromPlaces(await GetOrgBranchesForUser(userUid, ct), args, ct);

        public async Task<LpSoutTotals?> GetSoutTotals(LazyLoadArgs args, Guid userUid, CancellationToken ct = default) =>
            await _repository.GetTotalsAsync(await GetOrgBranchesForUser(userUid, ct), args, ct);

        /// <summary>
        /// Unlike the list queries, this workplace read does not apply the user's branches, and
        /// userUid is unused.
        /// </summary>
        public async Task<LpSoutView?> GetSoutForWorkplace(int workplaceId, Guid userUid, CancellationToken ct = default) =>
            await _repository.GetSoutsFromPlaces(workplaceId, ct);

        /// <summary>
        /// In this repository overload the token comes before userUid.
        /// </summary>
        public async Task<LpSoutView?> UpdateSout(LpSoutView item, Guid userUid, CancellationToken ct = default) =>
            await _repository.EditSout(item, ct, userUid);

        /// <summary>
        /// Calls the id-based EditSout overload, with userUid placed before the token.
        /// </summary>
        public async Task<LpSoutView?> UpdateSoutFromPrevWorkplace(int soutId, Guid userUid, CancellationToken ct = default) =>
            await _repository.EditSout(soutId, userUid, ct);

        public async Task<bool> RemoveWorkplace(int id, CancellationToken ct = default) =>
            await _repository.RemoveWorkplace(id, ct);

        /// <summary>
        /// Права на СОУТ по всем ролям пользователя, объединённые по площадкам
        /// </summary>
        public async Task<IEnumerable<SoutRight>?> GetSoutRightsForUser(Guid userUid, CancellationToken ct = default)
        {
            // A null role answer ends with null, which is distinct from an empty rights list.
            var roles = await _rolesService.GetRolesForUser(userUid, ct);
            if (roles is null)
                return null;

            // Null role entries are dropped before their uids are sent. Merging the rights per
            // branch is left to the repository.
            return await _repository.GetSoutRightsAsync(roles.Where(x => x != null).Select(x => x.Uid).ToArray(), ct);
        }

        /// <summary>
        /// Gets one role's rights through a GetSoutRightsAsync overload that takes a single uid.
        /// </summary>
        public async Task<IEnumerable<SoutRight>?> GetSoutRightsForRole(Guid roleUid, CancellationToken ct = default) =>
            await _repository.GetSoutRightsAsync(roleUid, ct);

        /// <summary>
        /// If the role already has a right for that branch, AddRight returns it unchanged and
        /// ignores the flags in right.
        /// </summary>
        public async Task<SoutRight?> AddSoutRight(Guid roleUid, SoutRight right, CancellationToken ct = default) =>
            await _repository.AddRight(roleUid, right, ct);

        public async Task<SoutRight?> UpdateSoutRight(SoutRight right, CancellationToken ct = default) =>
            await _repository.UpdateRight(right, ct);

        /// <summary>
        /// Deletes by right id through the repository's RemovePmoShowRights.
        /// </summary>
        public async Task<bool> RemoveSoutRight(int soutRightId, CancellationToken ct = default) =>
            await _repository.RemovePmoShowRights(soutRightId, ct);

        #endregion

        #region Change log and employee training

        /// <summary>
        /// objTypeId holds the int value of an LpChangeType, as AddLpChangeLogs stores it. userUid
        /// is not used.
        /// </summary>
        public async Task<IEnumerable<LpChangeLogsView>?> GetChangeLog(int objId, int objTypeId, Guid userUid, CancellationToken ct = default) =>
            await _repository.GetChangeLog(objId, objTypeId, ct);

        public async Task<IEnumerable<LpUserEmplTrainingView>?> GetEmployeeTrainingLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetEmployeeTrainingsAsync(args, ct);

        public async Task<int?> GetEmployeeTrainingCount(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetEmployeeTrainingsCountAsync(args, ct);

        /// <summary>
        /// The author uid goes to the repository together with the edited view.
        /// </summary>
        public async Task<LpUserEmplTrainingView?> UpdateEmployeeTraining(LpUserEmplTrainingView item, Guid userUid, CancellationToken ct = default) =>
            await _repository.EditTraining(item, userUid, ct);

        #endregion

        #region 1C

        /// <summary>
        /// Parses the event's JSON body into T with case-insensitive property names. A parse
        /// failure is logged with the event id and gives null, and a JSON null body also gives
        /// null. Every 1C handler below turns that null into false.
        /// </summary>
        private T? ReadAction<T>(OneSAction action) where T : class
        {
            try
            {
                return JsonSerializer.Deserialize<T>(action.Action, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка чтения события 1С {action.Id}");
                return null;
            }
        }

        /// <summary>
        /// Подразделения из события 1С: добавленные и удалённые. Истина, если все изменения внесены
        /// </summary>
        public async Task<bool> UpdateDepartmentFromOneSActions(OneSAction action, CancellationToken ct = default)
        {
            // The body is the department itself plus a list of changes. A missing body or change
            // list fails the whole event.
            var department = ReadAction<DepartmentAction>(action);
            if (department?.Actions is null)
                return false;

            var result = true;
            // Changes are replayed in ActionDate order. An earlier add is therefore applied before
            // a later delete, whatever their order in the JSON.
            foreach (var change in department.Actions.OrderBy(x => x.ActionDate))
            {
                // &= on bool does not short-circuit, and the awaited call sits on the right, so
                // every change is attempted even after one fails. Results true, false, true give
                // false. A change without NewInfo falls back to the event body itself, and an
                // unknown action type counts as a failure.
                result &= change.ActionType switch
                {
                    DepartmentActionTypes.Add => await _repository.DepartmentAdded(action.Id, change.NewInfo ?? department, ct),
                    DepartmentActionTypes.Delete => await _repository.DepartmentDeleted(action.Id, change.NewInfo ?? department, ct),
                    _ => false
                };
            }
            return result;
        }

        /// <summary>
        /// Секторы подразделений из события 1С: добавленные и удалённые
        /// </summary>
        public async Task<bool> UpdateDepDomainFromOneSActions(OneSAction action, CancellationToken ct = default)
        {
            // Uses the same pattern as departments, except that changes are applied in the order
            // they appear in the event, not sorted by date.
            var domain = ReadAction<DepDomainAction>(action);
            if (domain?.Actions is null)
                return false;

            var result = true;
            foreach (var change in domain.Actions)
            {
                result &= change.ActionType switch
                {
                    DepDomainActionTypes.Add => await _repository.DepDomainAdded(action.Id, change.NewInfo ?? domain, ct),
                    DepDomainActionTypes.Delete => await _repository.DepDomainDeleted(action.Id, change.NewInfo ?? domain, ct),
                    _ => false
                };
            }
            return result;
        }

        /// <summary>
        /// Сотрудник из события 1С: изменение данных, найм, перевод, увольнение
        /// </summary>
        public async Task<bool> UpdateUserFromOneSActions(OneSAction action, CancellationToken ct = default)
        {
            // A user event carries the user and changes that name source and target employments.
            var user = ReadAction<UserAction>(action);
            if (user?.Actions is null)
                return false;

            var result = true;
            foreach (var change in user.Actions)
            {
                // Only EditInfo and AddWork use the change's NewInfo. Transfer and Dismissal pass
                // the event body user, and Dismissal also passes its Uid separately.
                result &= change.ActionType switch
                {
                    UsersActionTypes.EditInfo => await _repository.EditUserInfo(action.Id, change.NewInfo ?? user, ct),
                    UsersActionTypes.AddWork => await _repository.AddUserEmployment(change.NewInfo ?? user, change.ToEmployment, action.Id, ct),
                    UsersActionTypes.Transfer => await _repository.MakeTransferPMO(user, change.FromEmployment, change.ToEmployment, action.Id, ct),
                    UsersActionTypes.Dismissal => await _repository.AddOutAsync(action.Id, user.Uid, user, change.FromEmployment, ct),
                    _ => false
                };
            }
            return result;
        }

        #endregion
    }
}
