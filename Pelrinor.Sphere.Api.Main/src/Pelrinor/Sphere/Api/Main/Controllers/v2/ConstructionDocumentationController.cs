/*
 * Exposes construction documentation data over HTTP under api/ConstructionDocumentation/v2:
 * projects, folders of spatial sections, document files with their file info records, and
 * qualified signature records. Each action's route segment is its own method name. Many actions
 * first resolve the caller from the authenticated identity name through UsersService, answer 401
 * when no user is found, and pass that user's Uid to the service. The other actions skip that
 * lookup and forward their arguments directly. Every action delegates to
 * ConstructionDocumentationService and wraps the service call in ControllersExt.GetResultAsync,
 * which produces the ActionResult.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Controllers;
using Pelrinor.Sphere.Api.Main.Services.ConstructionDocumentation;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Pelrinor.Sphere.Api.Main.Controllers.v2;

/// <summary>
/// Контроллер работ с технической документацией
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]/v2")]
public class ConstructionDocumentationController : ControllerBase
{
    /// <summary>
    /// Every action's work is done by this service; the controller itself only binds arguments,
    /// resolves the user and shapes the response.
    /// </summary>
    private readonly ConstructionDocumentationService _service;

    /// <summary>
    /// Turns the identity name into a user record whose Uid is passed to the user-scoped service
    /// calls.
    /// </summary>
    private readonly UsersService _usersService;

    private readonly ILogger<ConstructionDocumentationController> _logger;
    
    /// <summary>
    /// Dependencies come from ASP.NET Core dependency injection, and the controller is created per
    /// request, so these fields hold nothing across requests.
    /// </summary>
    public ConstructionDocumentationController(ConstructionDocumentationService service, ILogger<ConstructionDocumentationController> logger, UsersService usersService)
    {
        _service = service;
        _logger = logger;
        _usersService = usersService;
    }
    
    // Проекты
  
    /// <summary>
    /// Получить проект
    /// </summary>
    [HttpGet]
    [Route(nameof(GetProject))]
    public async Task<ActionResult<CdaProject>> GetProject(int id)
    {
        // The null-conditional chain hands GetUser a null name instead of throwing when the
        // principal or identity is missing. Whatever GetUser does with it, a null result stops the
        // request with 401 before the service is reached.
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        if (user == null)
        {
            return Unauthorized();
        }

        // The caller's Uid travels with the project id, so the service decides what this user may
        // see. ControllersExt.GetResultAsync turns the service outcome into the HTTP response.
        return await ControllersExt.GetResultAsync(this, _service.GetProject(id, user.Uid));
    }
    
    /// <summary>
    /// Получить отложенно список проектов
    /// </summary>
    [HttpPost]
    [Route(nameof(GetProjectsLazy))]
    public async Task<ActionResult<IEnumerable<CdaProject>>> GetProjectsLazy(LazyLoadArgs args)
    {
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        if (user == null)
        {
            return Unauthorized();
        }
        
        // With ApiController, the complex LazyLoadArgs parameter is bound from the JSON body even
        // without FromBody, which is why this read uses POST rather than GET.
        return await ControllersExt.GetResultAsync(this, _service.GetProjectsLazy(args, user.Uid));
    }
    
    /// <summary>
    /// Получить количество проектов
    /// </summary>
    [HttpPost]
    [Route(nameof(GetProjectsCount))]
    public async Task<ActionResult<int?>> GetProjectsCount([FromBody]LazyLoadArgs args, CancellationToken ct)
    {
        // This is the only action that takes a CancellationToken. ASP.NET Core binds it to the
        // request-aborted token, and passing it on lets the count stop when the client
        // disconnects.
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        return await ControllersExt.GetResultAsync(this, _service.GetProjectsCountAsync(args, user.Uid, ct));
    }
    
    /// <summary>
    /// Добавить проект
    /// </summary>
    [HttpPost]
    [Route(nameof(AddProject))]
    public async Task<ActionResult<CdaProject>> AddProject(CdaProject item)
    {
        // No user lookup happens here, so the class-level Authorize attribute is the only gate.
        // The item is passed on exactly as the client sent it.
        return await ControllersExt.GetResultAsync(this, _service.AddProject(item));
    }
    
    /// <summary>
    /// Сохранить проект
    /// </summary>

    [HttpPost]
    [Route(nameof(UpdateProject))]
    public async Task<ActionResult<CdaProject>> UpdateProject(CdaProject item)
    {
        
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        
        // Unlike AddProject, updating passes the caller's Uid, so the service can relate the
        // change to this user.
        return await ControllersExt.GetResultAsync(this, _service.UpdateProject(item, user.Uid));
    }
    
    /// <summary>
    /// Удалить проект
    /// </summary>

    [HttpPost]
    [Route(nameof(DeleteProject))]
    public async Task<ActionResult<bool>> DeleteProject(CdaProject item)
    {
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        
        // Deletion receives the whole CdaProject from the body rather than just an id, together
        // with the caller's Uid.
        return await ControllersExt.GetResultAsync(this, _service.DeleteProject(item, user.Uid));
    }
    
    // Папки Пространственных разделов

    /// <summary>
    /// Получить все папки для проекта для пользователя
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFolders))]
    public async Task<ActionResult<IEnumerable<CdaFolder>>> GetFolders(int projectId)
    {
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        // Returns every folder of the project that the service yields for this user's Uid.
        return await ControllersExt.GetResultAsync(this, _service.GetFolders(projectId, user.Uid));
    }
    
    /// <summary>
    /// Получить все папки раздела проекта для пользователя
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFoldersForSection))]
    public async Task<ActionResult<IEnumerable<CdaFolder>>> GetFoldersForSection(int projectId, int sectionId)
    {
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        // This is the same as GetFolders, narrowed by sectionId. Both ids come from the query
        // string, because ApiController binds simple-type parameters there.
        return await ControllersExt.GetResultAsync(this, _service.GetFoldersForSection(projectId, sectionId, user.Uid));
    }

    /// <summary>
    /// Получить папку
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFolder))]
    public async Task<ActionResult<CdaFolder>> GetFolder(Guid uid)
    {
        // A single folder is fetched by its Guid with no user lookup, unlike the list actions
        // above.
        return await ControllersExt.GetResultAsync(this, _service.GetFolder(uid));
    }

    /// <summary>
    /// Добавить папку c учетом содержащихся в ней файлов
    /// </summary>
    [HttpPost]
    [Route(nameof(AddFolder))]
    public async Task<ActionResult<CdaFolder>> AddFolder(CdaFolder item)
    {
        // As the summary says, the folder is saved together with the files it contains; no user
        // Uid is involved.
        return await ControllersExt.GetResultAsync(this, _service.AddFolder(item));
    }
    
    /// <summary>
    /// Сохранить папку c учетом содержащихся в ней файлов
    /// </summary>
    [HttpPost]
    [Route(nameof(UpdateFolder))]
    public async Task<ActionResult<CdaFolder>> UpdateFolder(CdaFolder item)
    {
        return await ControllersExt.GetResultAsync(this, _service.UpdateFolder(item));
    }
    
    /// <summary>
    /// Удалить папку c учетом содержащихся в ней файлов
    /// </summary>
    [HttpPost]
    [Route(nameof(DeleteFolder))]
    public async Task<ActionResult<bool>> DeleteFolder(CdaFolder item)
    {
        // Folder deletion uses the posted folder object, not just its Guid.
        return await ControllersExt.GetResultAsync(this, _service.DeleteFolder(item));
    }
    
    // Файлы

    /// <summary>
    /// Получить все файлы для проекта
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFilesForProject))]
    public async Task<ActionResult<IEnumerable<DocFile>>> GetFilesForProject(int projectId)
    {        
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        // Gets the project's files for this caller, keyed by the project's int id and the user's
        // Uid.
        return await ControllersExt.GetResultAsync(this, _service.GetFilesForProject(projectId, user.Uid));
    }    
    
    /// <summary>
    /// Получить все файлы раздела проекта
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFilesForSection))]
    public async Task<ActionResult<IEnumerable<DocFile>>> GetFilesForSection(int projectId, int sectionId)
    {        
        var user = await _usersService.GetUser(HttpContext.User?.Identity?.Name);
        
        if (user == null)
        {
            return Unauthorized();
        }
        return await ControllersExt.GetResultAsync(this, _service.GetFilesForSection(projectId, sectionId, user.Uid));
    }

    /// <summary>
    /// Получить файл
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFile))]
    public async Task<ActionResult<DocFile>> GetFile(Guid uid)
    {
        // Files are addressed by Guid here, while file info records below use an int id, so the
        // two endpoints take different keys.
        return await ControllersExt.GetResultAsync(this, _service.GetFile(uid));
    }
    
    
    /// <summary>
    /// Получить информацию о файле
    /// </summary>
    [HttpGet]
    [Route(nameof(GetFileInfo))]
    public async Task<ActionResult<CdaFileInfo>> GetFileInfo(int id)
    {
        // Returns the CdaFileInfo record for the given int id, without a user check.
        return await ControllersExt.GetResultAsync(this, _service.GetFileInfo(id));
    }
    
    /// <summary>
    /// Добавить файл
    /// </summary>
    [HttpPost]
    [Route(nameof(AddFileInfo))]
    public async Task<ActionResult<CdaFileInfo>> AddFileInfo(CdaFileInfo item)
    {
        return await ControllersExt.GetResultAsync(this, _service.AddFileInfo(item));
    }
    
    /// <summary>
    /// Сохранить файл
    /// </summary>
    [HttpPost]
    [Route(nameof(UpdateFileInfo))]
    public async Task<ActionResult<CdaFileInfo>> UpdateFileInfo(CdaFileInfo item)
    {
        return await ControllersExt.GetResultAsync(this, _service.UpdateFileInfo(item));
    }
    
    /// <summary>
    /// Удалить файл
    /// </summary>
    [HttpPatch]
    [Route(nameof(DeleteFileInfo))]
    public async Task<ActionResult<bool>> DeleteFileInfo(int id)
    {
        // Deletion is mapped to PATCH, and the int id comes from the query string. The bool result
        // is whatever the service reports.
        return await ControllersExt.GetResultAsync(this, _service.DeleteFileInfo(id));
    }
    
    // подписи

    /// <summary>
    /// Добавить информацию о квалифицированных подписях файла документа
    /// </summary>
    [HttpPost]
    [Route(nameof(AddSignatures))]
    public async Task<ActionResult<bool>> AddSignatures(IEnumerable<CdaSignatureInfo> items)
    {
        // Takes a batch of signature records from the JSON body in one request and returns the
        // service's bool result for the whole batch.
        return await ControllersExt.GetResultAsync(this, _service.AddSignatures(items));
    }
    
    /// <summary>
    /// Получить информацию о квалифицированных подписях файла документа
    /// </summary>
    [HttpGet]
    [Route(nameof(GetSignatures))]
    public async Task<ActionResult<IEnumerable<CdaSignatureInfo>>> GetSignatures(Guid docFileUid)
    {
        // Signatures are looked up by the document file's Guid, the same key type GetFile uses.
        return await ControllersExt.GetResultAsync(this, _service.GetSignatures(docFileUid));
    }

}
