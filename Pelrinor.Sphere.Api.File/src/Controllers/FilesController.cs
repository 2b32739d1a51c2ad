/*
 * ASP.NET Core controller at api/Files/v2 that requires authorization and contains no logic of its
 * own. Each action takes route, query, form or body values, passes them to FileService or
 * CDAService, and wraps the returned task with GetResultAsync into an ActionResult. Routes that
 * begin with objUid or Object/ work on an owning object, and routes that begin with fileUid work
 * on one file. Registering, reading info and deleting also pass the caller's address from
 * ClientIp, and GetFileInfo and DeleteFile also pass the user name. Every FileService call
 * receives the request's cancellation token; the two Cda routes call CDAService without one.
 */
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.Services.CDA;
using Pelrinor.Sphere.Api.File.Services.File;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.File.Controllers;

/// <summary>
/// Файлы объектов: регистрация, загрузка фрагментами, чтение, удаление и подписи.
/// </summary>
[Authorize]
[ApiController]
[Route("api/Files/v2")]
public class FilesController : ControllerBase
{
    /// <summary>
    /// Both services come from the dependency injection container through the constructor, and
    /// every action calls one of them.
    /// </summary>
    private readonly FileService _fileService;
    private readonly CDAService _cdaService;

    public FilesController(FileService fileService, CDAService cdaService)
    {
        _fileService = fileService;
        _cdaService = cdaService;
    }

    /// <summary>
    /// Text form of the remote address on the connection, which is the direct peer; it is null when
    /// the connection reports no address.
    /// </summary>
    private string ClientIp => HttpContext.Connection.RemoteIpAddress?.ToString();

    /// <summary>
    /// Registers file metadata sent as a JSON DocFile under the object objUid and returns the
    /// DocFile that FileService produces.
    /// </summary>
    [HttpPost("{objUid}/AddFileInfo")]
    public async Task<ActionResult<DocFile>> AddFileInfo(Guid objUid, [FromBody] DocFile fileInfo, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.AddFileInfo(objUid, fileInfo, ClientIp, ct));

    /// <summary>
    /// Both type ids are optional query values and reach FileService as null when the query omits
    /// them.
    /// </summary>
    [HttpPost("{objUid}/AddFileInfoWithType")]
    public async Task<ActionResult<DocFile>> AddFileInfoWithType(Guid objUid, [FromQuery] AppObjectTypes? objectTypeId,
        [FromQuery] AppFileTypes? fileTypeId, [FromBody] DocFile fileInfo, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.AddFileInfoWithType(objUid, objectTypeId, fileTypeId, fileInfo, ClientIp, ct));

    /// <summary>
    /// Uploads one piece of a registered file: position comes from the query string and the bytes
    /// from the multipart form field named fileChunk.
    /// </summary>
    [HttpPut("{fileUid}/AddFileChunk")]
    public async Task<ActionResult<bool>> AddFileChunk(Guid fileUid, [FromQuery] long position,
        [FromForm] IFormFile fileChunk, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.SaveFileChunk(fileUid, position, fileChunk, ct));

    /// <summary>
    /// Same request shape as AddFileChunk, but handled by SaveFileChunkWithoutHash.
    /// </summary>
    [HttpPut("{fileUid}/AddFileChunkWithoutHash")]
    public async Task<ActionResult<bool>> AddFileChunkWithoutHash(Guid fileUid, [FromQuery] long position,
        [FromForm] IFormFile fileChunk, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.SaveFileChunkWithoutHash(fileUid, position, fileChunk, ct));

    /// <summary>
    /// Returns the file content produced by FileService.GetFile for fileUid.
    /// </summary>
    [HttpGet("{fileUid}")]
    public async Task<ActionResult<FileStream>> GetFile(Guid fileUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFile(fileUid, ct));

    [HttpGet("{fileUid}/Preview")]
    public async Task<ActionResult<FileStream>> GetFilePreview(Guid fileUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilePreview(fileUid, ct));

    /// <summary>
    /// User.Identity?.Name gives null when the request has no identity, and that null is passed on
    /// as is.
    /// </summary>
    [HttpGet("{fileUid}/Info")]
    public async Task<ActionResult<DocFile>> GetFileInfo(Guid fileUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFileInfo(fileUid, User.Identity?.Name, ClientIp, ct));

    /// <summary>
    /// Audit entries (DocFileAudit) recorded for one file.
    /// </summary>
    [HttpGet("{fileUid}/Actions")]
    public async Task<ActionResult<IEnumerable<DocFileAudit>>> GetFileActions(Guid fileUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFileActions(fileUid, ct));

    /// <summary>
    /// Because of [FromBody] on a string, the body must be a JSON string literal, for example
    /// "\"new text\"", rather than plain text.
    /// </summary>
    [HttpPut("{fileUid}/Comment")]
    public async Task<ActionResult<bool>> UpdateComment(Guid fileUid, [FromBody] string comment, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.UpdateComment(fileUid, comment, ct));

    /// <summary>
    /// Passes the user name and client address so the deletion can be attributed.
    /// </summary>
    [HttpDelete("{fileUid}")]
    public async Task<ActionResult<bool>> DeleteFile(Guid fileUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.DeleteFile(fileUid, User.Identity?.Name, ClientIp, ct));

    /// <summary>
    /// Removes the template files of an object in one call to FileService.DeleteTemplates.
    /// </summary>
    [HttpDelete("{objUid}/Templates")]
    public async Task<ActionResult<bool>> DeleteTemplates(Guid objUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.DeleteTemplates(objUid, ct));

    /// <summary>
    /// fileTypeId is optional; null is passed when the query omits it.
    /// </summary>
    [HttpGet("Object/{objUid}")]
    public async Task<ActionResult<IEnumerable<DocFile>>> GetFilesForObject(Guid objUid, [FromQuery] AppFileTypes? fileTypeId,
        CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilesForObject(objUid, fileTypeId, ct));

    /// <summary>
    /// Same as GetFilesForObject but served by GetFilesForObjectWithDeleted.
    /// </summary>
    [HttpGet("Object/{objUid}/WithDeleted")]
    public async Task<ActionResult<IEnumerable<DocFile>>> GetFilesForObjectWithDeleted(Guid objUid,
        [FromQuery] AppFileTypes? fileTypeId, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilesForObjectWithDeleted(objUid, fileTypeId, ct));

    /// <summary>
    /// Returns a Stream built by GetFilesArchiveForObject from the object's files, optionally
    /// limited by fileTypeId.
    /// </summary>
    [HttpGet("Object/{objUid}/Archive")]
    public async Task<ActionResult<Stream>> GetFilesArchiveForObject(Guid objUid, [FromQuery] AppFileTypes? fileTypeId,
        CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilesArchiveForObject(objUid, fileTypeId, ct));

    /// <summary>
    /// Audit entries for all files of one object.
    /// </summary>
    [HttpGet("Object/{objUid}/Actions")]
    public async Task<ActionResult<IEnumerable<DocFileAudit>>> GetFileActionsForObject(Guid objUid, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFileActionsForObject(objUid, ct));

    /// <summary>
    /// POST is used so the paging and filter arguments in LazyLoadArgs travel in the body;
    /// objectType stays in the query.
    /// </summary>
    [HttpPost("Lazy")]
    public async Task<ActionResult<IEnumerable<DocFile>>> GetFilesForTypeLazy([FromBody] LazyLoadArgs args,
        [FromQuery] AppObjectTypes? objectType, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilesForTypeLazy(args, objectType, ct));

    /// <summary>
    /// Count counterpart of Lazy, taking the same body and query values; the result is an int? from
    /// FileService.
    /// </summary>
    [HttpPost("LazyCount")]
    public async Task<ActionResult<int?>> GetFilesForTypeLazyCount([FromBody] LazyLoadArgs args,
        [FromQuery] AppObjectTypes? objectType, CancellationToken ct) =>
        await this.GetResultAsync(_fileService.GetFilesForTypeLazyCount(args, objectType, ct));

    /// <summary>
    /// Stores signed file information through CDAService; no cancellation token is taken.
    /// </summary>
    [HttpPost("Cda/SignedFileInfo")]
    public async Task<ActionResult<CdaFileInfo>> AddSignedFileInfo([FromBody] CdaFileInfo item) =>
        await this.GetResultAsync(_cdaService.AddSignedFileInfo(item));

    /// <summary>
    /// Accepts a JSON array of signature records and passes it whole to CDAService.AddSignatures.
    /// </summary>
    [HttpPost("Cda/Signatures")]
    public async Task<ActionResult<bool>> AddSignatures([FromBody] IEnumerable<CdaSignatureInfo> items) =>
        await this.GetResultAsync(_cdaService.AddSignatures(items));
}
