/*
 * Exposes recipient operations on support requests over HTTP. Each action passes the matching
 * RequestRecipientService task to GetResultAsync and returns its result unchanged. Because the
 * using is global, the Authorization namespace is visible in every file of the project.
 */
global using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.RequestRecipient;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Applies to every action here, so all endpoints require an authenticated caller.
/// </summary>
[Authorize]
[Route("api/[controller]/v2")]
[ApiController]
public class RequestRecipientController : ControllerBase
{
    /// <summary>
    /// Injected through the constructor and shared by all actions.
    /// </summary>
    private readonly RequestRecipientService _requestRecipientService;

    public RequestRecipientController(RequestRecipientService requestRecipientService)
    {
        _requestRecipientService = requestRecipientService;
    }

    /// <summary>
    /// POST is used because the LazyLoadArgs come from the request body.
    /// </summary>
    [HttpPost]
    [Route("GetAllRequestsRecipientsRecordsCount")]
    public async Task<ActionResult<int?>> GetAllRequestsRecipientsRecordsCount([FromBody] LazyLoadArgs args, CancellationToken ct)
    {
        // The request's cancellation token reaches only this service call.
        var result = await this.GetResultAsync(_requestRecipientService.GetRequestsRecipientsRecordsCountAsync(args, ct));
        return result;
    }

    [HttpPost]
    [Route("GetRequestsRecipientsLazy")]
    public async Task<ActionResult<IEnumerable<SupportRequestView>>> GetRequestsRecipientsLazy([FromBody] LazyLoadArgs args)
    {
        // No cancellation token is passed, unlike the count call.
        var result = await this.GetResultAsync(_requestRecipientService.GetRequestsRecipientsLazy(args));
        return result;
    }

    /// <summary>
    /// Обновляет адресата заявки.
    /// </summary>
    [HttpPut]
    [Authorize]
    [Route("UpdateRequestRecipient")]
    public async Task<ActionResult<SupportRequestView>> UpdateRequestRecipient([FromBody] SupportRequestView requestRecipient)
    {
        var result = await this.GetResultAsync(_requestRecipientService.UpdateRequestRecipient(requestRecipient));
        return result;
    }

    /// <summary>
    /// Добавляет адресата к заявке.
    /// </summary>
    [HttpPost]
    [Route("AddRequestRecipient")]
    public async Task<ActionResult<SupportRequestView>> AddRequestRecipient([FromBody] SupportRequestView requestRecipient)
    {
        var result = await this.GetResultAsync(_requestRecipientService.AddRequestRecipient(requestRecipient));
        return result;
    }
}
