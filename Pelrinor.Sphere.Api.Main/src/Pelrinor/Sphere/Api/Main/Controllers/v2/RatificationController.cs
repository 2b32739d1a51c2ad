/*
 * Exposes the ratification service over HTTP under api/Ratification/v2. Each action binds its
 * arguments from the query string or JSON body, calls one RatificationService method, and passes
 * that call's result to ControllersExt.GetResultAsync, which produces the ActionResult. The two
 * injected services are the only state, and nothing is kept between requests. A few actions (the
 * closed and accepted lists, their counts, and process update) first resolve the signed-in user by
 * identity name through UsersService and return 401 when no record is found; the other
 * user-related actions take a user Uid straight from the query string.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Ratification;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ControllerBase = Microsoft.AspNetCore.Mvc.ControllerBase;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2
{
    /// <summary>
    /// [Authorize] without a policy requires an authenticated caller for every action, so
    /// unauthenticated requests are answered before any action runs. [ApiController] makes the
    /// framework reply 400 on model binding or validation failures, so actions never see a body
    /// that failed to bind.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]/v2")]
    public class RatificationController : ControllerBase
    {
        /// <summary>
        /// Does all the ratification work. Each action forwards to exactly one of its methods and
        /// adds no filtering of its own.
        /// </summary>
        private readonly RatificationService _ratificationService;
        /// <summary>
        /// Used only to map HttpContext.User.Identity.Name to a user record, in the actions that
        /// act for the signed-in caller rather than a Uid from the query.
        /// </summary>
        private readonly UsersService _usersService;

        /// <summary>
        /// Both dependencies are concrete classes, so the DI container must register them under
        /// those class types for this controller to be constructed.
        /// </summary>
        public RatificationController(RatificationService ratificationService, UsersService usersService)
        {
            _ratificationService = ratificationService;
            _usersService = usersService;
        }

        /// <summary>
        /// Example request: GET api/Ratification/v2/GetRatProcess?uid={guid}. The next action has
        /// the same C# name with an int parameter, and its distinct route string keeps the two URLs
        /// from colliding.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcess")]
        public async Task<ActionResult<RatProcView>> GetRatProcess([FromQuery] Guid uid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcess(uid, ct));

        /// <summary>
        /// Overload on the numeric id. Only the route GetRatProcessById separates it from the Guid
        /// lookup above.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessById")]
        public async Task<ActionResult<RatProcView>> GetRatProcess([FromQuery] int id, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcess(id, ct));

        /// <summary>
        /// No filter, limit or paging arguments are passed here. For paged data a client uses
        /// GetRatProcessesLazy.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcesses")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcesses(CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcesses(ct));

        /// <summary>
        /// Keyed by the owning process Guid, not a step Guid, and returns that process's steps as a
        /// list.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessSteps")]
        public async Task<ActionResult<IEnumerable<RatProcStepView>>> GetRatProcessSteps([FromQuery] Guid processUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessSteps(processUid, ct));

        /// <summary>
        /// Single step by its own Guid. Compare GetRatProcessSteps, which takes the process Guid.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessStep")]
        public async Task<ActionResult<RatProcStepView>> GetRatProcessStep([FromQuery] Guid stepUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessStep(stepUid, ct));

        /// <summary>
        /// The action name carries the ById suffix, while the service method is the same
        /// GetRatProcessStep overload taking an int.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessStepById")]
        public async Task<ActionResult<RatProcStepView>> GetRatProcessStepById([FromQuery] int id, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessStep(id, ct));

        /// <summary>
        /// POST only because LazyLoadArgs is read from the JSON body. GetRatProcessesLazyCount
        /// accepts the same argument type, so a client can send one args object to get both a page
        /// and a count.
        /// </summary>
        [HttpPost]
        [Route("GetRatProcessesLazy")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesLazy(args, ct));

        /// <summary>
        /// Count result is int?, so the service's result type allows no value as well as a number.
        /// </summary>
        [HttpPost]
        [Route("GetRatProcessesLazyCount")]
        public async Task<ActionResult<int?>> GetRatProcessesLazyCount([FromBody] LazyLoadArgs args, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesLazyCount(args, ct));

        /// <summary>
        /// Counts processes with no arguments at all, as opposed to the lazy count, which takes
        /// LazyLoadArgs.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesCount")]
        public async Task<ActionResult<int?>> GetRatProcessesCount(CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesCount(ct));

        /// <summary>
        /// parentUid is Guid?, so omitting it from the query string binds null rather than
        /// Guid.Empty, and the service receives that null.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessObject")]
        public async Task<ActionResult<RatProcessObject?>> GetRatProcessObject(
            [FromQuery] Guid procUid, [FromQuery] Guid? parentUid, CancellationToken ct)
                => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessObject(procUid, parentUid, ct));

        /// <summary>
        /// There is no userUid parameter. The count is always for the caller resolved from the
        /// identity.
        /// </summary>
        [HttpGet]
        [Route("GetClosedRatProcessesCount")]
        public async Task<ActionResult<int?>> GetClosedRatProcessesCount(CancellationToken ct)
        {
            // The identity name set by authentication is looked up on every request. This
            // controller caches nothing.
            var user = await _usersService.GetUser(HttpContext.User.Identity.Name);

            // A name with no matching user record ends the request with 401, so the service is
            // never called without a Uid.
            if (user == null)
            {
                return Unauthorized();
            }

            // Only the resolved user's Uid goes to the service, not the whole record.
            return await ControllersExt.GetResultAsync(this, _ratificationService.GetClosedRatProcessesCount(user.Uid, ct));
        }

        /// <summary>
        /// Paged closed list. It uses the same identity lookup as the closed count, so both cover
        /// the same caller.
        /// </summary>
        [HttpPost]
        [Route("GetClosedRatProcessesLazy")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetClosedRatProcessesLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            var user = await _usersService.GetUser(HttpContext.User.Identity.Name);

            if (user == null)
            {
                // Returning Unauthorized() converts implicitly to
                // ActionResult<IEnumerable<RatProcView>>, which is why the non-generic result fits
                // the declared return type.
                return Unauthorized();
            }

            return await ControllersExt.GetResultAsync(this, _ratificationService.GetClosedRatProcessesLazy(user.Uid, args, ct));
        }

        /// <summary>
        /// [Obsolete] only raises compiler warnings for C# code that references this method. The
        /// HTTP endpoint is still routed and served. procState is forwarded as a raw int without
        /// checks here.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromUser")]
        [Obsolete]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromUser([FromQuery] Guid userUid, [FromQuery] int procState, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromUser(userUid, procState, searchLimit, ct));

        /// <summary>
        /// First of the FromMe group (Common, InProgress, Accepted, Rejected, Returned). All take
        /// userUid and searchLimit from the query, and each calls the service method of the same
        /// name, so the state filter lives there.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromMeCommon")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromMeCommon([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromMeCommon(userUid, searchLimit, ct));

        /// <summary>
        /// Same shape as FromMeCommon. Only the called service method differs.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromMeInProgress")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromMeInProgress([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromMeInProgress(userUid, searchLimit, ct));

        /// <summary>
        /// Accepted variant of the FromMe group. Nothing here checks that userUid matches the
        /// caller.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromMeAccepted")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromMeAccepted([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromMeAccepted(userUid, searchLimit, ct));

        /// <summary>
        /// Rejected variant. searchLimit is passed through unchanged, including zero or negative
        /// values.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromMeRejected")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromMeRejected([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromMeRejected(userUid, searchLimit, ct));

        /// <summary>
        /// Returned variant, same arguments as the rest of the FromMe group.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFromMeReturned")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFromMeReturned([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFromMeReturned(userUid, searchLimit, ct));

        /// <summary>
        /// Processes where the given user is the responsible user, per the service method name.
        /// Same userUid plus searchLimit shape.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesRespUser")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesRespUser([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesRespUser(userUid, searchLimit, ct));

        /// <summary>
        /// Takes userUid from the query string, unlike GetClosedRatProcessesLazy and
        /// GetClosedRatProcessesCount, which derive the user from the identity.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyClosed")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyClosed([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyClosed(userUid, searchLimit, ct));

        /// <summary>
        /// This service method takes the cancellation token before searchLimit. Swapping them to
        /// match the neighbouring calls would not compile, because int and CancellationToken do not
        /// convert to each other.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyUnassigned")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyUnassigned([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyUnassigned(userUid, ct, searchLimit));

        /// <summary>
        /// Obsolete general query with procState, stepState and isArchive as plain ints. The My*
        /// actions below each call a dedicated service method instead of passing those codes.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMy")]
        [Obsolete]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesMy(
            [FromQuery] Guid userUid, [FromQuery] int procState, [FromQuery] int stepState,
            [FromQuery] int isArchive, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMy(userUid, procState, stepState, isArchive, searchLimit, ct));

        /// <summary>
        /// First of the My group (Common, New, Current, InWork, Canceled, OnRevision, Exp, Ready).
        /// Each forwards userUid and searchLimit to the like-named service method.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyCommon")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyCommon([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyCommon(userUid, searchLimit, ct));

        /// <summary>
        /// New variant of the My group. Same two query arguments.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyNew")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyNew([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyNew(userUid, searchLimit, ct));

        /// <summary>
        /// Current variant. The service decides what counts as current.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyCurrent")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyCurrent([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyCurrent(userUid, searchLimit, ct));

        /// <summary>
        /// InWork variant, same shape.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyInWork")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyInWork([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyInWork(userUid, searchLimit, ct));

        /// <summary>
        /// Canceled variant, same shape.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyCanceled")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyCanceled([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyCanceled(userUid, searchLimit, ct));

        /// <summary>
        /// OnRevision variant. The signature is only laid out differently; the arguments are the
        /// same.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyOnRevision")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesMyOnRevision(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyOnRevision(userUid, searchLimit, ct));

        /// <summary>
        /// Exp variant, same arguments as the other My lists.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyExp")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyExp([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyExp(userUid, searchLimit, ct));

        /// <summary>
        /// Ready variant, closing the My group.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyReady")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesMyReady(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyReady(userUid, searchLimit, ct));

        /// <summary>
        /// POST because Period is read from the JSON body, while userUid, isArchive and searchLimit
        /// still come from the query string. A client must send both.
        /// </summary>
        [HttpPost]
        [Route("GetRatProcessesMyAccepted")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyAccepted([FromQuery] Guid userUid, [FromBody] Period period, [FromQuery] int isArchive, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyAccepted(userUid, period, isArchive, searchLimit, ct));

        /// <summary>
        /// Paged accepted list. The user comes from the identity, unlike GetRatProcessesMyAccepted,
        /// which takes userUid from the query.
        /// </summary>
        [HttpPost]
        [Route("GetRatProcessesMyAcceptedLazy")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesMyAcceptedLazy([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            // Same identity lookup as the other self-only actions. An unknown name gives 401
            // below.
            var user = await _usersService.GetUser(HttpContext.User.Identity.Name);

            if (user == null)
            {
                return Unauthorized();
            }

            return await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyAcceptedLazy(user.Uid, args, ct));
        }

        /// <summary>
        /// Count endpoint taking the same LazyLoadArgs as GetRatProcessesMyAcceptedLazy, so it must
        /// be POST to carry the body.
        /// </summary>
        [HttpPost]
        [Route("GetRatProcessesMyAcceptedCount")]
        public async Task<ActionResult<int?>>
            GetRatProcessesMyAcceptedCount([FromBody] LazyLoadArgs args, CancellationToken ct)
        {
            // The user is resolved again here rather than shared with the lazy list, since each
            // HTTP request is handled on its own.
            var user = await _usersService.GetUser(HttpContext.User.Identity.Name);
            
            if (user == null)
            {
                return Unauthorized();
            }

            return await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyAcceptedCount(user.Uid, args, ct));
        }

        /// <summary>
        /// Accepted list variant backed by a separate service method,
        /// GetRatProcessesMyAcceptedNoSubstep, with query-only arguments and no Period.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesMyAcceptedNoSubstep")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesMyAcceptedNoSubstep(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesMyAcceptedNoSubstep(userUid, searchLimit, ct));

        /// <summary>
        /// Favorites where the user takes part, per the My naming. The list comes entirely from the
        /// service.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFavoriteMy")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesFavoriteMy([FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFavoriteMy(userUid, searchLimit, ct));

        /// <summary>
        /// Favorites in the FromMe direction, mirroring the previous action.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesFavoriteFromMe")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesFavoriteFromMe(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesFavoriteFromMe(userUid, searchLimit, ct));

        /// <summary>
        /// First of three admonition lists (All, My, FromMe), each with userUid and searchLimit.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesWithAdmonitionsAll")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesWithAdmonitionsAll(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesWithAdmonitionsAll(userUid, searchLimit, ct));

        /// <summary>
        /// My variant of the admonition lists.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesWithAdmonitionsMy")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesWithAdmonitionsMy(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesWithAdmonitionsMy(userUid, searchLimit, ct));

        /// <summary>
        /// FromMe variant of the admonition lists.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesWithAdmonitionsFromMe")]
        public async Task<ActionResult<IEnumerable<RatProcView>>> GetRatProcessesWithAdmonitionsFromMe(
            [FromQuery] Guid userUid, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesWithAdmonitionsFromMe(userUid, searchLimit, ct));

        /// <summary>
        /// Processes linked to one object Guid. No user or limit argument applies.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesByObj")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesByObj([FromQuery] Guid objUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesByObj(objUid, ct));

        /// <summary>
        /// Returns RatProcessObject records rather than process views, looked up by object Guid.
        /// </summary>
        [HttpGet]
        [Route("GetRatificationObjectsByObj")]
        public async Task<ActionResult<IEnumerable<RatProcessObject>>> GetRatificationObjectsByObj(
            [FromQuery] Guid objUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatificationObjectsByObj(objUid, ct));

        /// <summary>
        /// Same record type as above but looked up by process Guid. Together with the previous
        /// action it links objects and processes in both directions.
        /// </summary>
        [HttpGet]
        [Route("GetRatificationObjectsByProc")]
        public async Task<ActionResult<IEnumerable<RatProcessObject>>> GetRatificationObjectsByProc(
            [FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatificationObjectsByProc(procUid, ct));

        /// <summary>
        /// Lists admonitions for one process by its Guid.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessAdmonitions")]
        public async Task<ActionResult<IEnumerable<RatProcessAdmonition>>>
            GetRatProcessAdmonitions([FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessAdmonitions(procUid, ct));

        /// <summary>
        /// Add and Save both take a full RatProcessAdmonition from the body and return the
        /// service's admonition, which can differ from what was sent.
        /// </summary>
        [HttpPost]
        [Route("AddRatProcessAdmonition")]
        public async Task<ActionResult<RatProcessAdmonition>>
            AddRatProcessAdmonition([FromBody] RatProcessAdmonition data, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.AddRatProcessAdmonition(data, ct));

        /// <summary>
        /// Save counterpart of AddRatProcessAdmonition. Which fields it keeps is up to the service.
        /// </summary>
        [HttpPost]
        [Route("SaveRatProcessAdmonition")]
        public async Task<ActionResult<RatProcessAdmonition>>
            SaveRatProcessAdmonition([FromBody] RatProcessAdmonition data, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.SaveRatProcessAdmonition(data, ct));

        /// <summary>
        /// Result is DateTime?, so the service's result type allows no date for the given object.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessFirstDate")]
        public async Task<ActionResult<DateTime?>>
            GetRatProcessFirstDate([FromQuery] Guid ratObjUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessFirstDate(ratObjUid, ct));

        /// <summary>
        /// Creation does no user lookup. Any author data comes from the posted RatProcView as the
        /// client sent it.
        /// </summary>
        [HttpPost]
        [Route("CreateRatProcess")]
        public async Task<ActionResult<RatProcView>>
            CreateRatProcess([FromBody] RatProcView process, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CreateRatProcess(process, ct));

        /// <summary>
        /// Unlike create, update resolves the calling user first and gives the service the full
        /// user record.
        /// </summary>
        [HttpPost]
        [Route("UpdateRatProcess")]
        public async Task<ActionResult<RatProcView>>
            UpdateRatProcess([FromBody] RatProcView process, CancellationToken ct)
        {
            var user = await _usersService.GetUser(HttpContext.User.Identity.Name);

            if (user == null)
            {
                return Unauthorized();
            }

            // Passes the resolved user and a fixed false as the last argument. What that flag
            // controls is decided inside UpdateRatProcess.
            return await ControllersExt.GetResultAsync(this, _ratificationService.UpdateRatProcess(process, user, ct, false));
        }

        /// <summary>
        /// Step update takes only the posted step. No user is resolved here.
        /// </summary>
        [HttpPost]
        [Route("UpdateRatProcessStep")]
        public async Task<ActionResult<RatProcStepView>>
            UpdateRatProcessStep([FromBody] RatProcStepView step, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.UpdateRatProcessStep(step, ct));
        
        /// <summary>
        /// Adds one step and returns the service's step view.
        /// </summary>
        [HttpPost]
        [Route("AddRatProcessStep")]
        public async Task<ActionResult<RatProcStepView>>
            AddRatProcessStep([FromBody] RatProcStepView step, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.AddRatProcessStep(step, ct));

        /// <summary>
        /// Batch form taking a JSON array and returning bool? instead of the created steps.
        /// </summary>
        [HttpPost]
        [Route("AddRatProcessSteps")]
        public async Task<ActionResult<bool?>>
            AddRatProcessSteps([FromBody] RatProcStepView[] steps, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.AddRatProcessSteps(steps, ct));

        /// <summary>
        /// Removal of one step by Guid, carried in the query string of a GET.
        /// </summary>
        [HttpGet]
        [Route("RemoveRatProcessStep")]
        public async Task<ActionResult<bool?>>
            RemoveRatProcessStep([FromQuery] Guid stepUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.RemoveRatProcessStep(stepUid, ct));

        /// <summary>
        /// Removal of a whole process by Guid, also over GET with a query parameter.
        /// </summary>
        [HttpGet]
        [Route("RemoveRatProcess")]
        public async Task<ActionResult<bool?>>
            RemoveRatProcess([FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.RemoveRatProcess(procUid, ct));

        /// <summary>
        /// The Notify actions take procUid and procName from the query and the admonition from the
        /// body. Their result is plain bool, not bool? like the other flag results here.
        /// </summary>
        [HttpPost]
        [Route("NotifyAuthorRatProcessAdmonitionUpdate")]
        public async Task<ActionResult<bool>>
            NotifyAuthorRatProcessAdmonitionUpdate([FromQuery] Guid procUid, [FromQuery] string procName,
                [FromBody] RatProcessAdmonition data, CancellationToken ct)
        => await ControllersExt.GetResultAsync(this, _ratificationService.NotifyAuthorRatProcessAdmonitionUpdate(procUid, procName, data, ct));

        /// <summary>
        /// Same inputs as the author notification. The service call differs only by name.
        /// </summary>
        [HttpPost]
        [Route("NotifyRespRatProcessAdmonitionUpdate")]
        public async Task<ActionResult<bool>>
            NotifyRespRatProcessAdmonitionUpdate([FromQuery] Guid procUid, [FromQuery] string procName,
                [FromBody] RatProcessAdmonition data, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.NotifyRespRatProcessAdmonitionUpdate(procUid, procName, data, ct));

        /// <summary>
        /// Notification for a newly added admonition, with the same three inputs.
        /// </summary>
        [HttpPost]
        [Route("NotifyRatProcessAdmonitionAdd")]
        public async Task<ActionResult<bool>>
            NotifyRatProcessAdmonitionAdd([FromQuery] Guid procUid, [FromQuery] string procName,
                [FromBody] RatProcessAdmonition data, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.NotifyRatProcessAdmonitionAdd(procUid, procName, data, ct));

        /// <summary>
        /// The process view comes from the body and authorName from the query. There are no
        /// separate procUid or procName arguments here.
        /// </summary>
        [HttpPost]
        [Route("NotifyRatProcessCommentAdd")]
        public async Task<ActionResult<bool>>
            NotifyRatProcessCommentAdd([FromBody] RatProcView proc, [FromQuery] string authorName, 
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.NotifyRatProcessCommentAdd(proc, authorName, ct));

        /// <summary>
        /// All four Guids are required query values. A client omitting one gets the default bound
        /// for a missing Guid rather than a named error from this action.
        /// </summary>
        [HttpGet]
        [Route("ResetRatProcess")]
        public async Task<ActionResult<RatProcView>>
            ResetRatProcess([FromQuery] Guid procUid, [FromQuery] Guid docVersUid, 
                [FromQuery] Guid objUid, [FromQuery] Guid userUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this,
                _ratificationService.ResetRatProcess(procUid, docVersUid, objUid, userUid, ct));

        /// <summary>
        /// Takes only the process Guid and returns bool? from the service.
        /// </summary>
        [HttpGet]
        [Route("ContinueRatProcessWithResolutions")]
        public async Task<ActionResult<bool?>>
            ContinueRatProcessWithResolutions([FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.ContinueRatProcessWithResolutions(procUid, ct));

        /// <summary>
        /// Carries the new step data as a posted RatProcStepView. The service reads what it needs
        /// from it.
        /// </summary>
        [HttpPost]
        [Route("ContinueRatProcessStepWithNewName")]
        public async Task<ActionResult<bool?>>
            ContinueRatProcessStepWithNewName([FromBody] RatProcStepView newStepData, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.ContinueRatProcessStepWithNewName(newStepData, ct));

        /// <summary>
        /// No arguments. The report is built entirely by the service.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesDeadlock")]
        public async Task<ActionResult<IEnumerable<RatProcessDeadlockReport>>>
            GetRatProcessesDeadlock(CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesDeadlock(ct));

        /// <summary>
        /// Lists all templates without filter or limit.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessTemplatesAll")]
        public async Task<ActionResult<IEnumerable<RatProcessTemplate>>>
            GetRatProcessTemplatesAll(CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessTemplatesAll(ct));

        /// <summary>
        /// Templates are deleted by int id, while the other template actions use Guids.
        /// </summary>
        [HttpGet]
        [Route("DeleteRatProcessTemplate")]
        public async Task<ActionResult<bool?>>
            DeleteRatProcessTemplate([FromQuery] int id, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.DeleteRatProcessTemplate(id, ct));

        /// <summary>
        /// Both the template Guid and the parent Guid are taken from the query.
        /// </summary>
        [HttpGet]
        [Route("SetRatProcessTemplateParent")]
        public async Task<ActionResult<bool?>> SetRatProcessTemplateParent(
            [FromQuery] Guid templUid, [FromQuery] Guid parentUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.SetRatProcessTemplateParent(templUid, parentUid, ct));

        /// <summary>
        /// Create and Update both post a full RatProcessTemplate and return the service's template.
        /// </summary>
        [HttpPost]
        [Route("CreateRatProcessTemplate")]
        public async Task<ActionResult<RatProcessTemplate>>
            CreateRatProcessTemplate([FromBody] RatProcessTemplate templ, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CreateRatProcessTemplate(templ, ct));

        /// <summary>
        /// Update counterpart of template creation, taking the same posted type.
        /// </summary>
        [HttpPost]
        [Route("UpdateRatProcessTemplate")]
        public async Task<ActionResult<RatProcessTemplate>>
            UpdateRatProcessTemplate([FromBody] RatProcessTemplate templ, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.UpdateRatProcessTemplate(templ, ct));

        /// <summary>
        /// Copy takes the source template Guid and returns the new template from the service.
        /// </summary>
        [HttpGet]
        [Route("CopyRatProcessTemplate")]
        public async Task<ActionResult<RatProcessTemplate>>
            CopyRatProcessTemplate([FromQuery] Guid uid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CopyRatProcessTemplate(uid, ct));

        /// <summary>
        /// name is a query string. An empty name is forwarded unchanged, and searchLimit caps the
        /// result as the service applies it.
        /// </summary>
        [HttpGet]
        [Route("GetRatProcessesByName")]
        public async Task<ActionResult<IEnumerable<RatProcView>>>
            GetRatProcessesByName([FromQuery] string name, [FromQuery] int searchLimit, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetRatProcessesByName(name, searchLimit, ct));

        /// <summary>
        /// Restore uses the int process id, not a Guid, and returns the restored view.
        /// </summary>
        [HttpGet]
        [Route("RestoreRatProcess")]
        public async Task<ActionResult<RatProcView>>
            RestoreRatProcess([FromQuery] int ratId, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.RestoreRatProcess(ratId, ct));

        /// <summary>
        /// state is int?, so leaving it out of the query string passes null to the service.
        /// </summary>
        [HttpGet]
        [Route("SetDocRatState")]
        public async Task<ActionResult<bool?>>
            SetDocRatState([FromQuery] Guid docUid, [FromQuery] int? state, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.SetDocRatState(docUid, state, ct));

        /// <summary>
        /// commandName defaults to "" when absent from the query. Because it is optional, C#
        /// requires ct after it to have a default too, though ASP.NET Core still binds ct to the
        /// request's abort token.
        /// </summary>
        [HttpGet]
        [Route("CanRatificateCommon")]
        public async Task<ActionResult<bool?>>
            CanRatificateCommon([FromQuery] Guid userUid, [FromQuery] Guid stepUid, [FromQuery] string commandName = "", CancellationToken ct = default)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanRatificateCommon(userUid, stepUid, commandName, ct));

        /// <summary>
        /// The Can* actions all return bool? from the service. This one needs the user and step
        /// Guids.
        /// </summary>
        [HttpGet]
        [Route("CanRatificateNoOrder")]
        public async Task<ActionResult<bool?>>
            CanRatificateNoOrder([FromQuery] Guid userUid, [FromQuery] Guid stepUid, 
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanRatificateNoOrder(userUid, stepUid, ct));

        /// <summary>
        /// Same user-and-step check shape as CanRatificateNoOrder, for taking a step into work.
        /// </summary>
        [HttpGet]
        [Route("CanTakeInWork")]
        public async Task<ActionResult<bool?>>
            CanTakeInWork([FromQuery] Guid userUid, [FromQuery] Guid stepUid,
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanTakeInWork(userUid, stepUid, ct));

        /// <summary>
        /// Only a step Guid is needed. No user is involved in this check.
        /// </summary>
        [HttpGet]
        [Route("CanRejectRedo")]
        public async Task<ActionResult<bool?>>
            CanRejectRedo([FromQuery] Guid stepUid,
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanRejectRedo(stepUid, ct));

        /// <summary>
        /// Checks against a process rather than a step, given the user and process Guids.
        /// </summary>
        [HttpGet]
        [Route("CanEditCloseProcess")]
        public async Task<ActionResult<bool?>>
            CanEditCloseProcess([FromQuery] Guid userUid, [FromQuery] Guid procUid,
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanEditCloseProcess(userUid, procUid, ct));

        /// <summary>
        /// Restart-editing check, with the same arguments as the close check.
        /// </summary>
        [HttpGet]
        [Route("CanEditRestartProcess")]
        public async Task<ActionResult<bool?>>
            CanEditRestartProcess([FromQuery] Guid userUid, [FromQuery] Guid procUid,
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanEditRestartProcess(userUid, procUid, ct));

        /// <summary>
        /// Reset check. A caller can pair it with ResetRatProcess, which takes the same process and
        /// user Guids among others.
        /// </summary>
        [HttpGet]
        [Route("CanResetProcess")]
        public async Task<ActionResult<bool?>>
            CanResetProcess([FromQuery] Guid userUid, [FromQuery] Guid procUid,
                CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.CanResetProcess(userUid, procUid, ct));

        /// <summary>
        /// Returns the process steps in the service's order for the given user and process.
        /// </summary>
        [HttpGet]
        [Route("GetOrderedSteps")]
        public async Task<ActionResult<IEnumerable<RatProcStepView>>>
            GetOrderedSteps([FromQuery] Guid userUid, [FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetOrderedSteps(userUid, procUid, ct));

        /// <summary>
        /// Step list including child steps, for the given user and process.
        /// </summary>
        [HttpGet]
        [Route("GetStepsForActionsForMeWithChilds")]
        public async Task<ActionResult<IEnumerable<RatProcStepView>>>
            GetStepsForActionsForMeWithChilds([FromQuery] Guid userUid, [FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetStepsForActionsForMeWithChilds(userUid, procUid, ct));

        /// <summary>
        /// Step list limited to the current steps for the given user and process. It uses the same
        /// arguments as the previous action but a different service method.
        /// </summary>
        [HttpGet]
        [Route("GetStepsForActionsForMeCurrent")]
        public async Task<ActionResult<IEnumerable<RatProcStepView>>>
            GetStepsForActionsForMeCurrent([FromQuery] Guid userUid, [FromQuery] Guid procUid, CancellationToken ct)
            => await ControllersExt.GetResultAsync(this, _ratificationService.GetStepsForActionsForMeCurrent(userUid, procUid, ct));
    }
}
