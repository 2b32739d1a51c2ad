/*
 * Exposes authorized endpoints to read dictionary categories, application settings and an object's
 * links, and to add a link. Each action forwards to CommonDataService, then passes the returned
 * task to ControllersExt.GetResultAsync to build the HTTP response.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Controllers;
using Pelrinor.Sphere.Api.Main.Services.CommonData;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class CommonDataController : ControllerBase
{
    private readonly CommonDataService _commonDataService;

    public CommonDataController(CommonDataService commonDataService)
    {
        _commonDataService = commonDataService;
    }
    
    /// <summary>
    /// ASP.NET Core binds each CancellationToken parameter here to the request's abort token, so a
    /// client disconnect can cancel the service call.
    /// </summary>
    [HttpGet(nameof(GetAllDictionaries))]
    public async Task<ActionResult<IEnumerable<AppDictCat>>> GetAllDictionaries(CancellationToken ct)
    {
        return await ControllersExt.GetResultAsync(this, _commonDataService.GetAllDictionaries(ct));
    }
    
    [HttpGet(nameof(GetAppSettings))]
    public async Task<ActionResult<IEnumerable<AppSettings>>> GetAppSettings(CancellationToken ct)
    {
        return await ControllersExt.GetResultAsync(this, _commonDataService.GetAppSettings(ct));
    }
    
    [HttpGet(nameof(GetObjectLinks))]
    public async Task<ActionResult<IEnumerable<ObjLinkView>>> GetObjectLinks([FromQuery]Guid objUid, CancellationToken ct)
    {
        return await ControllersExt.GetResultAsync(this, _commonDataService.GetObjectLinks(objUid, ct));
    }
    

    [HttpPost(nameof(AddObjectLink))]
    public async Task<ActionResult<ObjLinkView>> AddObjectLink([FromBody]ObjLinkView link, CancellationToken ct)
    {
        // The posted link goes to the service unchanged; no caller identity is attached here.
        return await ControllersExt.GetResultAsync(this, _commonDataService.AddObjectLink(link, ct));
    }
}
