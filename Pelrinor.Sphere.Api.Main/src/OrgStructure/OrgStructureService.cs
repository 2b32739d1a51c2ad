/*
 * Parses a OneSAction whose Action text holds JSON into a UserAction, and stores one
 * InfUserTransfer row for each listed action except EditInfo ones. Every row gets the record's Id
 * and date and the person's names from the top level of the JSON. It also gets either the target
 * and source employment details or, for AddWork actions, the new-user info. The other methods pass
 * org-structure and transfer reads, counts and edits to OrgStructureRepository, which logs
 * failures and returns null, so callers must check for null or false rather than catch exceptions.
 */
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS.Users;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Main.Services.OrgStructure.Repository;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.OrgStructure
{

    [SphereService(ServiceLifetime.Scoped)]
    public class OrgStructureService
    {
        private readonly OrgStructureRepository _repository;
        private readonly ILogger<OrgStructureService> _logger;

        public OrgStructureService(OrgStructureRepository repository, ILogger<OrgStructureService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Returns the repository's untracked array of every department, or null if the query
        /// threw.
        /// </summary>
        public async Task<IEnumerable<OrgStructureDepartment>?> GetOrgStructure(CancellationToken ct = default)
        {
            return await _repository.GetOrgStructure(ct);
        }

        /// <summary>
        /// Возвращает информацию о перемещениях пользователей
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<InfUserTransfer>?> GetUserTransferInfo(LazyLoadArgs args, CancellationToken ct)
        {
            // Null args short-circuit to null without touching the database, the same value the
            // repository returns when its query fails.
            if (args == null)
                return null;

            return await _repository.GetUserTransferInfo(args, ct);
        }

        /// <summary>
        /// Возвращает кол-во информации о перемещениях пользователей
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetUserTransferInfoCount(LazyLoadArgs args, CancellationToken ct)
        {
            // Null args give null, which callers must tell apart from a real count of 0.
            if (args == null)
                return null;

            return await _repository.GetUserTransferInfoCount(args, ct);
        }

        /// <summary>
        /// pars data from OneSAction and add data to InfUserTransfer
        /// </summary>
        /// <param name="oneSUserActions"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> AddUserAction(OneSAction? oneSUserActions, CancellationToken ct = default)
        {
            // An exception from malformed JSON or from building a row is logged and turned into
            // false; rows inserted before it stay saved, because each insert commits on its own.
            try
            {
                if (oneSUserActions == null)
                    return false;

                // Case-insensitive matching lets camelCase and PascalCase JSON keys both bind to
                // UserAction's properties.
                var userActions = JsonSerializer.Deserialize<UserAction>(oneSUserActions.Action, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A JSON literal null, or a missing or empty Actions list, counts as failure and
                // writes nothing.
                if (userActions == null || userActions.Actions == null || !userActions.Actions.Any())
                    return false;

                var userInfo = userActions;
                // Starts true and is ANDed with each insert's outcome, so one failed insert makes
                // the call return false while later actions are still inserted; if every action is
                // EditInfo, nothing is written and true is returned.
                var result = true;
                foreach (var action in userActions.Actions)
                {
                    if (action.ActionType == UsersActionTypes.EditInfo)
                        continue;


                    // A missing DateAdd falls back to DateTime's default, giving the minimum
                    // DateOnly; the names are shared by every row from this record.
                    var infoUserTransfer = new InfUserTransfer()
                            {
                                OneSActionId = oneSUserActions.Id,
                                ActionDate = DateOnly.FromDateTime(oneSUserActions.DateAdd.GetValueOrDefault()),                    
                                ActionType = (int)action.ActionType,
                                FirstName = userInfo.FirstName,
                                MiddleName = userInfo.MiddleName,
                                LastName = userInfo.LastName,
                    };

                    if (action.ActionType != UsersActionTypes.AddWork)
                    {
                        // The flag prefers the target employment and falls back to the source one,
                        // so an action carrying only FromEmployment still gets a value.
                        infoUserTransfer.IsPrimaryEmployment = action.ToEmployment?.IsPrimary ?? action.FromEmployment?.IsPrimary;
                        // When Domain is set, its code and name win over the department's own;
                        // with no ToEmployment these fields stay null.
                        infoUserTransfer.DepartmentCode = action.ToEmployment?.Department.Domain?.Code ?? action.ToEmployment?.Department.Code;
                        infoUserTransfer.Department = action.ToEmployment?.Department.Domain?.Name ?? action.ToEmployment?.Department.Name;                        
                        infoUserTransfer.JobTitle = action.ToEmployment?.JobTitle;
                        infoUserTransfer.Address = action.ToEmployment?.Address;

                        // Previous-position fields mirror the block above, taken from
                        // FromEmployment.
                        infoUserTransfer.PrevDepartmentCode = action.FromEmployment?.Department.Domain?.Code ?? action.FromEmployment?.Department.Code;
                        infoUserTransfer.PrevDepartment = action.FromEmployment?.Department.Domain?.Name ?? action.FromEmployment?.Department.Name;                        
                        infoUserTransfer.PrevJobTitle = action.FromEmployment?.JobTitle;
                        infoUserTransfer.PrevAddress = action.FromEmployment?.Address;
                    }
                    else
                    {
                        // AddWork rows carry only the new-user info and leave every department,
                        // job and address field unset.
                        infoUserTransfer.NewUserInfo = action.NewInfo?.Info;
                    }

                    var resultAdd = await _repository.AddUserTransferInfo(infoUserTransfer, ct);
                    result = result && resultAdd != null;
                }

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка при обработке перемещений пользователя");
                return false;
            }
        }

        /// <summary>
        /// Редактирует перемещение пользователя
        /// </summary>
        /// <param name="infUserTransfer"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<InfUserTransfer?> UpdateUserTransferInfo(InfUserTransfer infUserTransfer, CancellationToken ct = default)
        {
            // The repository copies only HasChanges onto the stored row, so other edited fields
            // are not persisted.
            return await _repository.UpdateUserTransferInfo(infUserTransfer, ct);
        }
    }
}
