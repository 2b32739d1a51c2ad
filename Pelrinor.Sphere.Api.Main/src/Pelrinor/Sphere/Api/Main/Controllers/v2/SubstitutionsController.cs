using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Applies to every action below, so each endpoint needs an authenticated caller. With
/// [ApiController], input that fails model validation is answered with 400 before the action body
/// runs.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class SubstitutionsController : ControllerBase
{
    private readonly SubstitutionsService _substitutionsService;

    /// <summary>
    /// Resolved through dependency injection. Whatever the parameter is called, it is the only
    /// service this controller calls.
    /// </summary>
    public SubstitutionsController(SubstitutionsService dutiesService)
    {
        _substitutionsService = dutiesService;
    }

    /// <summary>
    /// Получить все замещения по пользователю (выданные или полученные). При указании типа замещения, берутся только замещения выбранного типа.
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="subType"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetUserSubstitutions")]
    public async Task<ActionResult<IEnumerable<SecUserSub>>> GetUserSubstitutions(
        [FromQuery] Guid userUid,
        [FromQuery] SubstitutionTypes? subType,
        CancellationToken ct)
    {
        // subType is null when the query string omits it and is passed on unchanged. The service
        // task is handed to GetResultAsync rather than awaited here, and ct lets an aborted
        // request cancel the service call.
        return await this.GetResultAsync(_substitutionsService.GetUserSubstitutions(userUid, subType, ct));
    }

    /// <summary>
    /// Получить все замещения по пользователю (выданные или полученные).
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetAllUserSubstitutions")]
    public async Task<ActionResult<IEnumerable<SecUserSub>>> GetAllUserSubstitutions(
        [FromQuery] Guid userUid,
        CancellationToken ct)
    {
        return await this.GetResultAsync(_substitutionsService.GetAllUserSubstitutions(userUid, ct));
    }

    /// <summary>
    /// Получить все выданные замещения для пользователя. При указании типа замещения, берутся только замещения выбранного типа.
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="subType"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetSubstitutionsForUser")]
    public async Task<ActionResult<IEnumerable<SecUserSub>>> GetSubstitutionsForUser(
        [FromQuery] Guid userUid,
        [FromQuery] SubstitutionTypes? subType,
        CancellationToken ct)
    {
        return await this.GetResultAsync(_substitutionsService.GetSubstitutionsForUser(userUid, subType, ct));
    }

    /// <summary>
    /// Получить все (не только активные) выданные замещения для пользователя.
    /// </summary>
    /// <param name="userUid"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpGet]
    [Route("GetAllSubstitutionsForUser")]
    public async Task<ActionResult<IEnumerable<SecUserSub>>> GetAllSubstitutionsForUser(
        [FromQuery] Guid userUid,
        CancellationToken ct)
    {
        return await this.GetResultAsync(_substitutionsService.GetAllSubstitutionsForUser(userUid, ct));
    }

    /// <summary>
    /// Добавить новое замещение.
    /// </summary>
    /// <param name="substitution"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPost]
    [Route("AddSubstitution")]
    public async Task<ActionResult<SecUserSub>> AddSubstitution([FromBody] SecUserSub substitution, CancellationToken ct)
    {
        // The whole SecUserSub is read from the JSON body, not the query string. The action
        // answers with a SecUserSub, not a bool.
        return await this.GetResultAsync(_substitutionsService.AddSubstitution(substitution, ct));
    }

    /// <summary>
    /// Обновить данные замещения.
    /// </summary>
    /// <param name="substitution"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPut]
    [Route("UpdateSubstitution")]
    public async Task<ActionResult<SecUserSub>> UpdateSubstitution([FromBody] SecUserSub substitution, CancellationToken ct)
    {
        // Like AddSubstitution, this takes the full record from the body and answers with a
        // SecUserSub.
        return await this.GetResultAsync(_substitutionsService.UpdateSubstitution(substitution, ct));
    }

    /// <summary>
    /// Включить замещение.
    /// </summary>
    /// <param name="subId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPatch]
    [Route("EnableSubstitution")]
    public async Task<ActionResult<bool>> EnableSubstitution([FromQuery] int subId, CancellationToken ct)
    {
        // Enable, Disable and Remove take only the integer id from the query string and no body. A
        // request is just the verb plus ?subId=.
        return await this.GetResultAsync(_substitutionsService.EnableSubstitution(subId, ct));
    }

    /// <summary>
    /// Выключить замещение.
    /// </summary>
    /// <param name="subId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpPatch]
    [Route("DisableSubstitution")]
    public async Task<ActionResult<bool>> DisableSubstitution([FromQuery] int subId, CancellationToken ct)
    {
        return await this.GetResultAsync(_substitutionsService.DisableSubstitution(subId, ct));
    }

    /// <summary>
    /// Удалить замещение.
    /// </summary>
    /// <param name="subId"></param>
    /// <param name="ct"></param>
    /// <returns></returns>
    [HttpDelete]
    [Route("RemoveSubstitution")]
    public async Task<ActionResult<bool>> RemoveSubstitution([FromQuery] int subId, CancellationToken ct)
    {
        return await this.GetResultAsync(_substitutionsService.RemoveSubstitution(subId, ct));
    }
}
