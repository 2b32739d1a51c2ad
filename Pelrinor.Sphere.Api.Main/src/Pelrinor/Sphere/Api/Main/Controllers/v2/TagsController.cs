using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Tags;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Every action requires an authenticated caller, and routes start with api/Tags/v2.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class TagsController : ControllerBase
{
    private readonly TagsService _tagService;

    /// <summary>
    /// Only the tag service is injected here. UsersService comes in through [FromServices] on
    /// AddTagToObject, the one action that needs it.
    /// </summary>
    public TagsController(TagsService tagService)
    {
        _tagService = tagService;
    }

    /// <summary>
    /// Получить все метки для владельца.
    /// </summary>
    /// <param name="ownerUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetTagsForOwner")]
    public async Task<ActionResult<IEnumerable<AppListTag>>> GetTagsForOwner([FromQuery] Guid ownerUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_tagService.GetTagsForOwner(ownerUid, ct));
    }

    /// <summary>
    /// Получить все метки для пользователя.
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetTagsForUser")]
    public async Task<ActionResult<IEnumerable<AppListTag>>> GetTagsForUser([FromQuery] Guid userUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_tagService.GetTagsForUser(userUid, ct));
    }

    /// <summary>
    /// Добавить метку.
    /// </summary>
    /// <param name="tag"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("AddTag")]
    public async Task<ActionResult<AppListTag>> AddTag([FromBody] AppListTag tag, CancellationToken ct)
    {
        return await this.GetResultAsync(_tagService.AddTag(tag, ct));
    }

    /// <summary>
    /// Обновление метки.
    /// </summary>
    /// <param name="tag"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("UpdateTag")]
    public async Task<ActionResult<bool>> UpdateTag([FromBody] AppListTag tag, CancellationToken ct)
    {
        // Unlike AddTag, the update answers with a bool rather than the stored tag.
        return await this.GetResultAsync(_tagService.UpdateTag(tag, ct));
    }

    /// <summary>
    /// Удалить метку.
    /// </summary>
    /// <param name="tagUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpDelete]
    [Route("RemoveTag")]
    public async Task<ActionResult<bool>> RemoveTag([FromQuery] Guid tagUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_tagService.RemoveTag(tagUid, ct));
    }

    /// <summary>
    /// Получить метки для объекта.
    /// </summary>
    /// <param name="objUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetTagsForObject")]
    public async Task<ActionResult<IEnumerable<AppListTag>>> GetTagsForObject([FromQuery] Guid objUid, CancellationToken ct)
    {
        return await this.GetResultAsync(_tagService.GetTagsForObject(objUid, ct));
    }

    /// <summary>
    /// Добавить метку к объекту.
    /// </summary>
    /// <param name="tagUid"></param>
    /// <param name="objUid"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("AddTagToObject")]
    public async Task<ActionResult<bool>> AddTagToObject([FromQuery] Guid tagUid, [FromBody] Guid objUid,
        [FromServices] UsersService usersService, CancellationToken ct)
    {
        // tagUid is read from the query string and objUid from the body as a bare JSON string, not
        // an object. The caller is looked up by identity name, and a missing identity passes null.
        // If no user comes back, 401 is returned and the tag service is never called.
        if (await usersService.GetUser(HttpContext.User.Identity?.Name, ct) is not {} user)
            return Unauthorized();
            
        // The user id sent to the service is the caller's own Uid, never a value taken from the
        // request.
        return await this.GetResultAsync(_tagService.AddTagToObject(tagUid, objUid, user.Uid, ct));
    }

    /// <summary>
    /// Удалить метку с объекта.
    /// </summary>
    /// <param name="tagUid"></param>
    /// <param name="objUid"></param>
    /// <returns></returns>
    [HttpPatch]
    [Route("RemoveTagFromObject")]
    public async Task<ActionResult<bool>> RemoveTagFromObject([FromQuery] Guid tagUid, [FromBody] Guid objUid, CancellationToken ct)
    {
        // Same input shape as AddTagToObject, with tagUid in the query and objUid as a bare JSON
        // string body. It is sent as PATCH, and no caller lookup happens before the service call.
        return await this.GetResultAsync(_tagService.RemoveTagFromObject(tagUid, objUid, ct));
    }
}
