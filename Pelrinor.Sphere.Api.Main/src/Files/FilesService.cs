/*
 * Uploads files from the main server to a separate file server over HTTP. Each upload first posts
 * the file's metadata (name, hash, size, author, template flag) and takes back the server's
 * DocFile, whose Uid names the file. It then sends the content in chunks of up to 20 MB with PUT
 * requests, each tagged with the chunk's starting byte offset. Template uploads first delete the
 * object's existing templates. Every request goes through CreateClient, which forwards the
 * caller's sign-in headers. Any HTTP or JSON failure is logged and returned as null instead of
 * being thrown.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Files
{
    /// <summary>
    /// Сервис для работы с файлами через главный сервер.
    /// Файл отправляется на файловый сервер фрагментами.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class FilesService
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ILogger<FilesService> _logger;

        /// <summary>
        /// Name of the HttpClientFactory registration that CreateClient asks for; it must match the
        /// name used where the client is registered.
        /// </summary>
        private readonly string _serverName = "FileServer";
        /// <summary>
        /// Route prefix shared by every request in this class; object and file Uids and action
        /// names are appended to it.
        /// </summary>
        private readonly string _controllerName = "/api/Files/v2";
        
        /// <summary>
        /// Размер буфера для отправки файла - 20 Мб.
        /// </summary>
        private static readonly int FILE_BUFFER_SIZE = 20*1024*1024;


        public FilesService(IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor,
            ILogger<FilesService> logger)
        {
            _httpClientFactory = httpClientFactory;
            _httpContextAccessor = httpContextAccessor;
            _logger = logger;
        }

        /// <summary>
        /// Replaces the templates of objUid in three steps: delete the old templates, register the
        /// new file, then send its chunks. A failure at any step returns null and stops the later
        /// steps. The delete is not undone if a later step fails.
        /// </summary>
        public async Task<DocFile?> UploadTemplateFile(Stream fileStream, Guid authorUid, string fileName, Guid objUid, 
            string? comment = null, CancellationToken ct = default)
        {
            // FileSize comes from Length, so the stream must support Length; the chunk loop below
            // also relies on Length and Position.
            var file = new DocFile()
            {
                Name = fileName,
                DateSaved = DateTime.Now,
                Comment = comment,
                FileHash = DocFile.CreateHash(fileStream),
                AuthorName = "SphereApiMain",
                AuthorUid = authorUid,
                FileSize = fileStream.Length,
                IsTemplate = true
            };
            
            var client = CreateClient();
            
            try
            {
                //Для удаления старых шаблонов файлов
                var response = await client.DeleteAsync(requestUri: $"{_controllerName}/{objUid}/Templates",
                    cancellationToken: ct);
                // A non-success status throws here and lands in the catch, so registration and
                // upload are never attempted after a failed delete.
                response.EnsureSuccessStatusCode();

                //Для новых файлов вызывается информирование файлового сервера о новом файле и его ID.
                response = await client.PostAsync(
                    requestUri: $"{_controllerName}/{objUid}/{nameof(AddFileInfo)}", 
                    content: new StringContent(
                        content: JsonSerializer.Serialize(file, new JsonSerializerOptions()
                        {
                            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                        }), 
                        encoding: Encoding.UTF8, mediaType: "application/json"),
                    cancellationToken: ct);
                // Nulls are left out of the JSON, so unset properties such as Uid are not sent and
                // the server fills them in.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(ct);
                // The server's reply replaces the local DocFile, so the file.Uid used in the chunk
                // URIs below is the one the server assigned. Case-insensitive matching lets
                // camelCase response names bind to the model's properties.
                file = JsonSerializer.Deserialize<DocFile>(json, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка добавления инфо о файле {file.Name}");
                return null;
            }

            //В цикле отправляются фрагменты файла в файл-сервер.
            while (fileStream.Length > fileStream.Position)
            {
                //Получение фрагмента файла в размере буфера.
                var bytesLength = (int)Math.Min(FILE_BUFFER_SIZE, fileStream.Length - fileStream.Position);
                // The chunk covers what is left from the current Position, capped at 20 MB. For a
                // 50 MB stream at position 0, chunks are 20971520, 20971520 and 10485760 bytes at
                // offsets 0, 20971520 and 41943040.
                var bytes = new byte[bytesLength];
                // The read advances Position by bytesLength, which is why the URI below subtracts
                // bytesLength to get the chunk's start offset. This call sits outside the try, so
                // a short or failed read throws to the caller instead of returning null.
                await fileStream.ReadExactlyAsync(bytes, ct);
                // The using declaration disposes the multipart content, and the MemoryStream
                // inside it, at the end of each loop pass.
                using var formDataContent = new MultipartFormDataContent
                {
                    { new StreamContent(new MemoryStream(bytes)), "fileChunk", "fileChunk" }
                };

                try
                {
                    //отправка в контроллер по имени PUT по адресу:
                    //api/[controller] + /{файлUid} + /AddFileChunk + ?position={position} + [FromForm] IFormFile fileChunk
                    var putResult = await client.PutAsync(
                        requestUri: $"{_controllerName}/{file.Uid}/AddFileChunk/?position={fileStream.Position - bytesLength}",
                        content: formDataContent, cancellationToken: ct);
                    // Any non-success status throws into the catch below, which ends the upload on
                    // the first failed chunk.
                    putResult.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Ошибка отправки фрагмента файла {file.Name}");
                    return null;
                }
            }

            // Returns the metadata from the registration step; nothing is read back from the
            // server after the chunks are sent.
            return file;
        }
        
        
        /// <summary>
        /// Same upload flow as UploadFile, except that the object type and file type are passed to
        /// the file server during registration through AddFileInfoWithType.
        /// </summary>
        public async Task<DocFile?> UploadFileWithType(Stream fileStream, Guid authorUid, string fileName, Guid objUid, 
            AppObjectTypes? objectTypeId, AppFileTypes? fileTypeId, string? comment = null, CancellationToken ct = default)
        {
            var file = new DocFile()
            {
                Name = fileName,
                DateSaved = DateTime.Now,
                Comment = comment,
                FileHash = DocFile.CreateHash(fileStream),
                AuthorName = "SphereApiMain",
                AuthorUid = authorUid,
                FileSize = fileStream.Length,
                IsTemplate = false
            };
            
            //Для новых файлов вызывается информирование файлового сервера о новом файле и его ID.
            file = await AddFileInfoWithType(objUid, objectTypeId, fileTypeId, file, ct);
                
            // A null from registration means it failed and was already logged, so no chunk is
            // sent.
            if (file == null) return null;
            
            // This client is created after registration succeeds, so it carries the same forwarded
            // headers as the registration request.
            var client = CreateClient();
            
            //В цикле отправляются фрагменты файла в файл-сервер.
            while (fileStream.Length > fileStream.Position)
            {
                //Получение фрагмента файла в размере буфера.
                var bytesLength = (int)Math.Min(FILE_BUFFER_SIZE, fileStream.Length - fileStream.Position);
                var bytes = new byte[bytesLength];
                await fileStream.ReadExactlyAsync(bytes, ct);
                using var formDataContent = new MultipartFormDataContent
                {
                    { new StreamContent(new MemoryStream(bytes)), "fileChunk", "fileChunk" }
                };

                try
                {
                    //отправка в контроллер по имени PUT по адресу:
                    //api/[controller] + /{файлUid} + /AddFileChunk + ?position={position} + [FromForm] IFormFile fileChunk
                    var putResult = await client.PutAsync(
                        requestUri: $"{_controllerName}/{file.Uid}/AddFileChunk/?position={fileStream.Position - bytesLength}",
                        content: formDataContent, cancellationToken: ct);
                    putResult.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Ошибка отправки фрагмента файла {file.Name}");
                    return null;
                }
            }

            return file;
        }
        
        /// <summary>
        /// Registers the file through AddFileInfo, then sends its content in chunks. Returns the
        /// server's DocFile, or null if registration or any chunk fails.
        /// </summary>
        public async Task<DocFile?> UploadFile(Stream fileStream, Guid authorUid, string fileName, Guid objUid, string? comment = null, CancellationToken ct = default)
        {
            var file = new DocFile()
            {
                Name = fileName,
                DateSaved = DateTime.Now,
                Comment = comment,
                FileHash = DocFile.CreateHash(fileStream),
                AuthorName = "SphereApiMain",
                AuthorUid = authorUid,
                FileSize = fileStream.Length,
                IsTemplate = false
            };
            
            //Для новых файлов вызывается информирование файлового сервера о новом файле и его ID.
            file = await AddFileInfo(objUid, file, ct);
                
            // No Uid means nothing to attach chunks to, so the upload stops here.
            if (file == null) return null;
            
            var client = CreateClient();
            
            //В цикле отправляются фрагменты файла в файл-сервер.
            while (fileStream.Length > fileStream.Position)
            {
                //Получение фрагмента файла в размере буфера.
                var bytesLength = (int)Math.Min(FILE_BUFFER_SIZE, fileStream.Length - fileStream.Position);
                var bytes = new byte[bytesLength];
                await fileStream.ReadExactlyAsync(bytes, ct);
                using var formDataContent = new MultipartFormDataContent
                {
                    { new StreamContent(new MemoryStream(bytes)), "fileChunk", "fileChunk" }
                };

                try
                {
                    //отправка в контроллер по имени PUT по адресу:
                    //api/[controller] + /{файлUid} + /AddFileChunk + ?position={position} + [FromForm] IFormFile fileChunk
                    var putResult = await client.PutAsync(
                        requestUri: $"{_controllerName}/{file.Uid}/AddFileChunk/?position={fileStream.Position - bytesLength}",
                        content: formDataContent, cancellationToken: ct);
                    putResult.EnsureSuccessStatusCode();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Ошибка отправки фрагмента файла {file.Name}");
                    return null;
                }
            }

            return file;
        }

        /// <summary>
        /// Posts the DocFile as JSON to the object's AddFileInfo action and returns the server's
        /// version of it. On a failed status, network error or bad JSON it logs the error and
        /// returns null.
        /// </summary>
        public async Task<DocFile?> AddFileInfo(Guid objUid, DocFile file, CancellationToken ct = default)
        {
            DocFile? result;
            try
            {
                // This method gets its own client and disposes it when done, separate from the one
                // the upload loop uses.
                using var client = CreateClient();
                // The route segment comes from nameof(AddFileInfo), so renaming this method
                // changes the URL it calls.
                var addInfoResult = await client.PostAsync(
                    requestUri: $"{_controllerName}/{objUid}/{nameof(AddFileInfo)}", 
                    content: new StringContent(
                        content: JsonSerializer.Serialize(file, new JsonSerializerOptions()
                        {
                            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                        }), 
                        encoding: Encoding.UTF8, mediaType: "application/json"),
                    cancellationToken: ct);
                addInfoResult.EnsureSuccessStatusCode();

                var json = await addInfoResult.Content.ReadAsStringAsync(ct);
                result = JsonSerializer.Deserialize<DocFile>(json, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка отправки информации о файле {file.Name}");
                return null;
            }

            return result;
        }
        
        /// <summary>
        /// Registers file metadata like AddFileInfo, but also passes the optional object and file
        /// types as query parameters. The route segment again comes from the method name.
        /// </summary>
        public async Task<DocFile?> AddFileInfoWithType(Guid objUid, AppObjectTypes? objectTypeId, AppFileTypes? fileTypeId, 
            DocFile file, CancellationToken ct = default)
        {
            DocFile? result;
            try
            {
                using var client = CreateClient();
                // Builds the query string so that whichever parameter comes first gets "?". With
                // both set the result is "?objectTypeId=A&fileTypeId=B"; with only the file type
                // it is "?fileTypeId=B"; with neither it is empty.
                var objType = objectTypeId.HasValue ? $"?objectTypeId={objectTypeId}" : "";
                var fileType = fileTypeId.HasValue ? 
                    (objectTypeId.HasValue ? $"&fileTypeId={fileTypeId}" : $"?fileTypeId={fileTypeId}") :
                    "";
                // Enum values in the interpolated string are written as their member names, not
                // their numeric values.
                var addInfoResult = await client.PostAsync(
                    requestUri: $"{_controllerName}/{objUid}/{nameof(AddFileInfoWithType)}/{objType}{fileType}", 
                    content: new StringContent(
                        content: JsonSerializer.Serialize(file, new JsonSerializerOptions()
                        {
                            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                        }), 
                        encoding: Encoding.UTF8, mediaType: "application/json"),
                    cancellationToken: ct);
                addInfoResult.EnsureSuccessStatusCode();

                var json = await addInfoResult.Content.ReadAsStringAsync(ct);
                result = JsonSerializer.Deserialize<DocFile>(json, new JsonSerializerOptions()
                {
                    PropertyNameCaseInsensitive = true
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка отправки информации о файле {file.Name}");
                return null;
            }

            return result;
        }
        
        /// <summary>
        /// Named client "FileServer"; its base address and handlers come from the HttpClientFactory
        /// registration. The file server wants a signed-in user, so the caller's sign-in (its
        /// cookie or bearer token) is handed on.
        /// </summary>
        private HttpClient CreateClient()
        {
            var client = _httpClientFactory.CreateClient(_serverName);
            // HttpContext is null outside an HTTP request, and then the client is returned without
            // any forwarded credentials.
            var headers = _httpContextAccessor.HttpContext?.Request.Headers;
            if (headers != null)
                foreach (var name in new[] { "Cookie", "Authorization" })
                    if (headers.TryGetValue(name, out var value))
                        client.DefaultRequestHeaders.TryAddWithoutValidation(name, value.ToArray());
            return client;
        }
        
        
    }
}
