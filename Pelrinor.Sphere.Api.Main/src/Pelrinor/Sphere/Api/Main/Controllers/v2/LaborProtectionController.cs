/*
 * Exposes labor-protection operations over HTTP as a thin layer that forwards each request to
 * LaborProtectionService and turns the service's task into an ActionResult through the
 * GetResultAsync extension. Many actions first resolve the caller's account from the identity name
 * through UsersService and return 401 when none is found. They then pass that user's Uid, or for
 * referral downloads the whole user, on to the service alongside the request values. Actions that
 * manage SOUT rights instead require the FullAdmin level and return 403 otherwise. The two
 * multi-referral actions skip GetResultAsync and return a zip file themselves, or 404 when the
 * service yields null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.LaborProtection.Sout;
using Pelrinor.Sphere.Api.Main.Controllers;
using Pelrinor.Sphere.Api.Main.Services.LaborProtection;
using Pelrinor.Sphere.Api.Main.Services.Roles;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2
{
    /// <summary>
    /// Each action appends its own method name to this base, so a route reads
    /// api/LaborProtection/v2/GetUserById, and renaming a method changes its public URL. The
    /// class-level Authorize makes the framework reject unauthenticated requests before any action
    /// body runs. ApiController turns model-binding errors into an automatic 400.
    /// </summary>
    [Route("api/[controller]/v2")]
    [ApiController]
    [Authorize]
    public class LaborProtectionController : ControllerBase
    {
        /// <summary>
        /// Does all the data work; the controller only adds caller lookup, admin checks and file
        /// packaging around its calls.
        /// </summary>
        private readonly LaborProtectionService _laborProtectionService;
        /// <summary>
        /// Used both to map the authenticated identity name to a user record and to check the
        /// caller's role level for the admin-only actions.
        /// </summary>
        private readonly UsersService _usersService;
        /// <summary>
        /// Both services come from dependency injection and are stored without null checks.
        /// </summary>
        public LaborProtectionController(LaborProtectionService laborProtectionService, UsersService usersService)
        {
            _laborProtectionService = laborProtectionService;
            _usersService = usersService;
        }

        /// <summary>
        /// userId is a simple type, so it binds from the query string; a missing value binds as 0
        /// rather than failing and is still forwarded.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetUserById))]
        public async Task<ActionResult<LpUser>> GetUserById(int userId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetUserById(userId, ct));

        [HttpGet]
        [Route(nameof(GetUserViewById))]
        public async Task<ActionResult<LpUserEmploymentView>> GetUserViewById(int userId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetUserViewById(userId, ct));

        /// <summary>
        /// LazyLoadArgs is a complex object read from the body, which is why this read uses POST
        /// instead of GET. The same args type is accepted by the Count endpoints, and sending
        /// identical args to both keeps a page and its total consistent.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetUsersLazy))]
        public async Task<ActionResult<IEnumerable<LpUser>>> GetUsersLazy([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetUsersLazy(args, ct));

        [HttpPost]
        [Route(nameof(GetUsersViewLazy))]
        public async Task<ActionResult<IEnumerable<LpUserEmploymentView>>> GetUsersViewLazy([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetUsersViewLazy(args, ct));

        [HttpGet]
        [Route(nameof(GetDepartmentById))]
        public async Task<ActionResult<LpDepartment>> GetDepartmentById(int departmentId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetDepartmentById(departmentId, ct));

        [HttpGet]
        [Route(nameof(GetDepartmentsForList))]
        public async Task<ActionResult<IEnumerable<LpDepartment>>> GetDepartmentsForList(int listId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetDepartmentsForList(listId, ct));

        /// <summary>
        /// Answers only for the calling user. The user id is not a request parameter but comes from
        /// the resolved account, so the request cannot name a different user.
        /// </summary>
        [HttpGet]
        [Route(nameof(IsUserInList))]
        public async Task<ActionResult<bool?>> IsUserInList(int listId, CancellationToken ct)
        {
            // The identity name on the authenticated principal is the only key used to find the
            // account. A principal whose name matches no user gets 401 even though Authorize
            // already admitted it.
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.IsUserInList(listId, currentUser.Uid, ct));
        }

        /// <summary>
        /// Like IsUserInList, this is scoped by the caller's Uid rather than a request value. The
        /// lazy variant below takes no user and is forwarded without that scoping.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetNotIncludedDepartmentsForUser))]
        public async Task<ActionResult<IEnumerable<LpDepartment>>> GetNotIncludedDepartmentsForUser(CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetNotIncludedDepartmentsForUser(currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(GetNotIncludedDepartmentsLazy))]
        public async Task<ActionResult<IEnumerable<LpDepartment>>> GetNotIncludedDepartmentsLazy([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetNotIncludedDepartmentsLazy(args, ct));

        [HttpGet]
        [Route(nameof(GetOrgBranch))]
        public async Task<ActionResult<LpOrgBranch>> GetOrgBranch([FromQuery] int orgBranchId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetOrgBranch(orgBranchId, ct));

        /// <summary>
        /// searchPattern comes from the query. limit and offset are nullable, so omitting them
        /// passes null through and leaves paging choices to the service.
        /// </summary>
        [HttpGet]
        [Route(nameof(SearchOrgBranches))]
        public async Task<ActionResult<IEnumerable<LpOrgBranch>>> SearchOrgBranches([FromQuery]string searchPattern, int? limit, int? offset, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.SearchOrgBranches(searchPattern, limit, offset, ct));

        /// <summary>
        /// Under ApiController, the departments collection is inferred to bind from the body and
        /// name from the query string. The caller's Uid is passed with them.
        /// </summary>
        [HttpPost]
        [Route(nameof(CreateList))]
        public async Task<ActionResult<LpPmoListView>> CreateList(IEnumerable<LpDepartment> departments, string name, CancellationToken ct = default)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.CreateList(departments, name, currentUser.Uid, ct));
        }

        /// <summary>
        /// Takes full PMO entries in the body rather than departments, and returns the service's
        /// nullable int instead of a list view.
        /// </summary>
        [HttpPost]
        [Route(nameof(SubmitList))]
        public async Task<ActionResult<int?>> SubmitList([FromBody] IEnumerable<LpPmo> pmos, string name, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.SubmitList(pmos, name, currentUser.Uid, ct));
        }

        [HttpGet]
        [Route(nameof(GetList))]
        public async Task<ActionResult<LpPmoListView>> GetList(int listId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetList(listId, ct));

        /// <summary>
        /// GetListsLazy and GetListsLazyCount both pass the caller's Uid. The count therefore
        /// matches the page only when both calls get the same args.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetListsLazy))]
        public async Task<ActionResult<IEnumerable<LpPmoListView>>> GetListsLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();
          
            return await this.GetResultAsync(_laborProtectionService.GetListsLazy(args, currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(GetListsLazyCount))]
        public async Task<ActionResult<int?>> GetListsLazyCount([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetListsLazyCount(args, currentUser.Uid, ct));
        }

        /// <summary>
        /// Accepts the stored LpPmoList shape in the body but returns LpPmoListView. Clients send
        /// one type and read back the other.
        /// </summary>
        [HttpPost]
        [Route(nameof(UpdatePmoList))]
        public async Task<ActionResult<LpPmoListView>> UpdatePmoList([FromBody] LpPmoList list, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

           return await this.GetResultAsync(_laborProtectionService.UpdatePmoList(list, currentUser.Uid, ct));
        }

        /// <summary>
        /// Mixes binding sources: paging args come from the body and listId from the query. A
        /// client must send both on the same POST, as with the count endpoint below.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetPmoListSnapshotsLazy))]
        public async Task<ActionResult<IEnumerable<LpPmoListSnapshot>>> GetPmoListSnapshotsLazy([FromBody] LazyLoadArgs args, [FromQuery]int listId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoListSnapshotsLazy(args, listId, ct));

        [HttpPost]
        [Route(nameof(GetPmoListSnapshotsLazyCount))]
        public async Task<ActionResult<int?>> GetPmoListSnapshotsLazyCount([FromBody] LazyLoadArgs args, [FromQuery] int listId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoListSnapshotsLazyCount(args, listId, ct));

        /// <summary>
        /// Keyed by a list snapshot id, not a list id; the ids come from the rows returned by the
        /// snapshot endpoints above.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetPmoSnapshotsForList))]
        public async Task<ActionResult<IEnumerable<LpPmoSnapshot>>> GetPmoSnapshotsForList(int listSnapshotId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoSnapshotsForList(listSnapshotId, ct));

        /// <summary>
        /// Rejects every list that matches the filter rather than an explicit set. No user lookup
        /// comes first, so only the class-level Authorize gates it.
        /// </summary>
        [HttpPost]
        [Route(nameof(RejectListsByFilter))]
        public async Task<ActionResult<int?>> RejectListsByFilter([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.RejectListsByFilter(args,ct));

        /// <summary>
        /// The id array is the whole request body, so a client sends a bare JSON array such as [3,
        /// 7].
        /// </summary>
        [HttpPost]
        [Route(nameof(RejectLists))]
        public async Task<ActionResult<int?>> RejectLists([FromBody] int[] ids, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.RejectLists(ids, ct));

        /// <summary>
        /// Deletes by a query-string id; as with the other plain int parameters, a missing id binds
        /// as 0 and is still forwarded.
        /// </summary>
        [HttpDelete]
        [Route(nameof(RemovePmoList))]
        public async Task<ActionResult<bool?>> RemovePmoList(int listId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.RemovePmoList(listId, ct));

        [HttpDelete]
        [Route(nameof(RemovePmo))]
        public async Task<ActionResult<bool?>> RemovePmo(int pmoId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.RemovePmo(pmoId, ct));

        /// <summary>
        /// SOUT reads pass the caller's Uid, unlike the PMO reads further down, so the service
        /// learns who is asking.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetSoutLazy))]
        public async Task<ActionResult<IEnumerable<LpSoutView>>> GetSoutLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetSoutLazy(args, currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(GetSoutCount))]
        public async Task<ActionResult<int?>> GetSoutCount([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetSoutCount(args, currentUser.Uid, ct));
        }

        /// <summary>
        /// Totals take the same args as the page and count calls, so the summary figures can follow
        /// the active filter.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetSoutTotals))]
        public async Task<ActionResult<LpSoutTotals>> GetSoutTotals([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetSoutTotals(args, currentUser.Uid, ct));
        }

        [HttpGet]
        [Route(nameof(GetSoutForWorkplace))]
        public async Task<ActionResult<LpSoutView>> GetSoutForWorkplace([FromQuery] int? workplaceId, CancellationToken ct)
        {
            // Checked before any user lookup, so a request without workplaceId gets 400 rather
            // than 401 and never reaches UsersService.
            if (workplaceId == null)
                return BadRequest();

            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetSoutForWorkplace(workplaceId.Value, currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(UpdateSout))]
        public async Task<ActionResult<LpSoutView>> UpdateSout([FromBody] LpSoutView item, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.UpdateSout(item, currentUser.Uid, ct));
        }

        /// <summary>
        /// PATCH with only a query id: the request carries no new values, and only soutId and the
        /// caller's Uid reach the service. The null check comes before the lookup, as in
        /// GetSoutForWorkplace.
        /// </summary>
        [HttpPatch]
        [Route(nameof(UpdateSoutFromPrevWorkplace))]
        public async Task<ActionResult<LpSoutView>> UpdateSoutFromPrevWorkplace([FromQuery] int? soutId, CancellationToken ct)
        {
            if (soutId == null)
                return BadRequest();

            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.UpdateSoutFromPrevWorkplace(soutId.Value, currentUser.Uid, ct));
        }


        [HttpDelete]
        [Route(nameof(RemoveWorkplace))]
        public async Task<ActionResult<bool>> RemoveWorkplace([FromQuery] int? id, CancellationToken ct)
        {
            // Zero is rejected along with null, so id=0 yields 400, while id=5 passes the check
            // and 5 is forwarded.
            if (id == null || id == 0)
                return BadRequest();

            // The user is resolved only to refuse unknown callers; its Uid is not passed to
            // RemoveWorkplace.
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.RemoveWorkplace(id.Value, ct));
        }

        /// <summary>
        /// Takes no role or user parameter; the rights returned are chosen from the resolved
        /// caller's Uid.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetSoutRightsForUser))]
        public async Task<ActionResult<IEnumerable<SoutRight>>> GetSoutRightsForUser(CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetSoutRightsForUser(currentUser.Uid, ct));
        }

        /// <summary>
        /// Any authenticated caller may read a role's rights; only the add, update and remove
        /// actions below require FullAdmin.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetSoutRightsForRole))]
        public async Task<ActionResult<IEnumerable<SoutRight>>> GetSoutRightsForRole([FromQuery] Guid roleUid, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetSoutRightsForRole(roleUid, ct));

        /// <summary>
        /// The role comes from the query and the right from the body, so both parts of the request
        /// are needed.
        /// </summary>
        [HttpPost]
        [Route(nameof(AddSoutRight))]
        public async Task<ActionResult<SoutRight>> AddSoutRight([FromQuery] Guid roleUid, [FromBody] SoutRight right, CancellationToken ct = default)
        {
            // CheckUserLevel receives only the required level and the token. A false result
            // returns 403, and the service is never called.
            if (!await _usersService.CheckUserLevel(SecRoleLevel.FullAdmin, ct))
                return Forbid();

            return await this.GetResultAsync(_laborProtectionService.AddSoutRight(roleUid, right, ct));
        }

        [HttpPut]
        [Route(nameof(UpdateSoutRight))]
        public async Task<ActionResult<SoutRight>> UpdateSoutRight([FromBody] SoutRight right, CancellationToken ct = default)
        {
            if (!await _usersService.CheckUserLevel(SecRoleLevel.FullAdmin, ct))
                return Forbid();

            return await this.GetResultAsync(_laborProtectionService.UpdateSoutRight(right, ct));
        }

        [HttpDelete]
        [Route(nameof(RemoveSoutRight))]
        public async Task<ActionResult<bool>> RemoveSoutRight([FromQuery] int soutRightId, CancellationToken ct = default)
        {
            if (!await _usersService.CheckUserLevel(SecRoleLevel.FullAdmin, ct))
                return Forbid();

            return await this.GetResultAsync(_laborProtectionService.RemoveSoutRight(soutRightId, ct));
        }

        /// <summary>
        /// objId and objTypeId together select the object whose change history is returned, and the
        /// caller's Uid is passed along with them.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetChangeLog))]
        public async Task<ActionResult<IEnumerable<LpChangeLogsView>>> GetChangeLog([FromQuery] int objId, [FromQuery] int objTypeId, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetChangeLog(objId, objTypeId, currentUser.Uid, ct));
        }

        /// <summary>
        /// Training reads take no user, while UpdateEmployeeTraining below passes the caller's Uid.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetEmployeeTrainingLazy))]
        public async Task<ActionResult<IEnumerable<LpUserEmplTrainingView>>> GetEmployeeTrainingLazy([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetEmployeeTrainingLazy(args, ct));

        [HttpPost]
        [Route(nameof(GetEmployeeTrainingCount))]
        public async Task<ActionResult<int?>> GetEmployeeTrainingCount([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetEmployeeTrainingCount(args, ct));

        [HttpPost]
        [Route(nameof(UpdateEmployeeTraining))]
        public async Task<ActionResult<LpUserEmplTrainingView>> UpdateEmployeeTraining([FromBody] LpUserEmplTrainingView item, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.UpdateEmployeeTraining(item, currentUser.Uid, ct));
        }

        /// <summary>
        /// Returns the service's nullable bool as is; the controller does not turn a null into
        /// false.
        /// </summary>
        [HttpGet]
        [Route(nameof(HasPmoForDepartment))]
        public async Task<ActionResult<bool?>> HasPmoForDepartment(int departmentId, CancellationToken ct = default) =>
            await this.GetResultAsync(_laborProtectionService.HasPmoForDepartment(departmentId, ct));

        [HttpPost]
        [Route(nameof(GetPmoLazy))]
        public async Task<ActionResult<IEnumerable<LpPmoView>>> GetPmoLazy([FromBody] LazyLoadArgs args, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoLazy(args, ct));

        [HttpGet]
        [Route(nameof(GetPmoForList))]
        public async Task<ActionResult<IEnumerable<LpPmoView>>> GetPmoForList(int listId, CancellationToken ct) =>
           await this.GetResultAsync(_laborProtectionService.GetPmoForList(listId, ct));

        /// <summary>
        /// isUnique is nullable and optional, so leaving it off forwards null, which stays distinct
        /// from an explicit false.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetPmoCount))]
        public async Task<ActionResult<int?>> GetPmoCount([FromBody] LazyLoadArgs args, [FromQuery] bool? isUnique, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoCount(args, isUnique, ct));

        /// <summary>
        /// Uses PUT with both ids in the query. The caller must be a known user but is not passed
        /// on.
        /// </summary>
        [HttpPut]
        [Route(nameof(AddDepartmentToList))]
        public async Task<ActionResult<LpDepartment>> AddDepartmentToList([FromQuery] int departmentId, [FromQuery] int listId, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.AddDepartmentToList(departmentId, listId, ct));
        }

        /// <summary>
        /// Takes no list id, unlike AddDepartmentToList; only the department id reaches the
        /// service.
        /// </summary>
        [HttpDelete]
        [Route(nameof(RemoveDepartmentFromList))]
        public async Task<ActionResult<bool?>> RemoveDepartmentFromList([FromQuery] int departmentId, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.RemoveDepartmentFromList(departmentId, ct));
        }

        /// <summary>
        /// AddPmo takes the stored LpPmo shape, while AddOrUpdatePmo and UpdatePmo take LpPmoView.
        /// All three return the view and pass the caller's Uid.
        /// </summary>
        [HttpPost]
        [Route(nameof(AddPmo))]
        public async Task<ActionResult<LpPmoView>> AddPmo([FromBody] LpPmo item, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.AddPmo(item, currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(AddOrUpdatePmo))]
        public async Task<ActionResult<LpPmoView>> AddOrUpdatePmo([FromBody] LpPmoView item, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.AddOrUpdatePmo(item, currentUser.Uid, ct));
        }

        [HttpPost]
        [Route(nameof(UpdatePmo))]
        public async Task<ActionResult<LpPmoView>> UpdatePmo([FromBody] LpPmoView item, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.UpdatePmo(item, currentUser.Uid, ct));
        }

        /// <summary>
        /// The factor actions have no user lookup or admin check, so the class-level Authorize is
        /// their only gate.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetPmoFactors))]
        public async Task<ActionResult<IEnumerable<LpPmoFactor>>> GetPmoFactors(CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.GetPmoFactors(ct));

        [HttpPost]
        [Route(nameof(AddPmoFactor))]
        public async Task<ActionResult<LpPmoFactor>> AddPmoFactor([FromBody] LpPmoFactor item, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.AddPmoFactor(item, ct));

        [HttpPost]
        [Route(nameof(UpdatePmoFactor))]
        public async Task<ActionResult<LpPmoFactor>> UpdatePmoFactor([FromBody] LpPmoFactor item, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.UpdatePmoFactor(item, ct));

        /// <summary>
        /// factorId stays nullable all the way into the service. An absent id is forwarded as null
        /// rather than being rejected here the way RemoveWorkplace rejects it.
        /// </summary>
        [HttpDelete]
        [Route(nameof(RemovePmoFactor))]
        public async Task<ActionResult<bool>> RemovePmoFactor([FromQuery] int? factorId, CancellationToken ct) =>
            await this.GetResultAsync(_laborProtectionService.RemovePmoFactor(factorId, ct));

        /// <summary>
        /// A single referral goes through GetResultAsync like the JSON actions. The whole user
        /// object, not just its Uid, is passed so the service has the caller's full record.
        /// </summary>
        [HttpGet]
        [Route(nameof(GetPmoReferral))]
        public async Task<ActionResult<Stream>> GetPmoReferral(int employmentId, CancellationToken ct)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User?.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            return await this.GetResultAsync(_laborProtectionService.GetPmoReferral(employmentId, currentUser, ct));
        }

        /// <summary>
        /// The employment ids are a bare JSON array in the body. The caller's full user object is
        /// passed on, as for a single referral.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetPmoReferrals))]
        public async Task<ActionResult<Stream>> GetPmoReferrals([FromBody] int[] employmentIds, CancellationToken ct = default)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User?.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            // The service returns a stream or null, and null becomes 404 just below.
            var zip = await _laborProtectionService.GetPmoReferrals(employmentIds, currentUser, ct);
            if (zip == null)
                return NotFound();

            // File hands the stream to the framework, which writes it to the response and then
            // disposes it. The download name starts with the server's local time in day.month.year
            // and 24-hour hour:minute form, followed by fixed text.
            return File(
                zip,
                MediaTypeNames.Application.Zip,
                $"{DateTime.Now:dd.MM.yyyy HH:mm} Направления на ПМО");
        }

        /// <summary>
        /// Packages referrals the same way as GetPmoReferrals, but the employments are chosen by
        /// filter args instead of an explicit id list. Both actions produce the same file name
        /// format.
        /// </summary>
        [HttpPost]
        [Route(nameof(GetPmoReferralsForFilter))]
        public async Task<ActionResult<Stream>> GetPmoReferralsForFilter([FromBody] LazyLoadArgs args, CancellationToken ct = default)
        {
            var currentUser = await _usersService.GetUser(HttpContext.User?.Identity?.Name, ct);
            if (currentUser == null)
                return Unauthorized();

            // A null result again means no archive was produced, and the caller gets 404 instead
            // of an empty file.
            var zip = await _laborProtectionService.GetPmoReferralsForFilter(args, currentUser, ct);
            if (zip == null)
                return NotFound();

            return File(
                zip, 
                MediaTypeNames.Application.Zip,
                $"{DateTime.Now:dd.MM.yyyy HH:mm} Направления на ПМО");
        }
    }
}
