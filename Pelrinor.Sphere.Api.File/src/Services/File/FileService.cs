/*
 * Coordinates stored files for objects: a repository keeps file records, audit entries and
 * deletion marks, while a file controller service writes, reads, hashes and removes the stored
 * content. An upload starts with AddFileInfo or AddFileInfoWithType, which create the record and
 * log an Upload audit, and then sends chunks by UID through SaveFileChunk or
 * SaveFileChunkWithoutHash. Reads look up the record first and pass it to the controller,
 * returning a stream that the caller then owns. Deletion marks the record in the repository before
 * any stored content is removed, and the per-user info and delete calls look up the user by name
 * to record Download and Delete audits. Bad identifiers are logged and answered with null or
 * false.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.DataAccess;
using Pelrinor.Sphere.Api.File.Services.File.FileController;
using Pelrinor.Sphere.Api.File.Services.File.Repository;
using Pelrinor.Sphere.Api.File.Services.Users;
using System.IO.Compression;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.File.Services.File
{
    /// <summary>
    /// Holds no state beyond the four injected services, so every call works only through the
    /// repository, the content controller and the user lookup.
    /// </summary>
    public class FileService
    {
        private readonly FilesRepository _repository;
        private readonly FileControllerService _fileController;
        private readonly UsersService _usersService;
        private readonly ILogger<FileService> _logger;

        public FileService(FilesRepository repository, FileControllerService fileController, UsersService usersService, ILogger<FileService> logger)
        {
            _repository = repository;
            _fileController = fileController;
            _usersService = usersService;
            _logger = logger;
        }

        
        /// <summary>
        /// Сохранить фрагмент файла.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="position">Позиция сохраняемого фрагмента</param>
        /// <param name="fileChunk">Содержимое фрагмента.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>true/false по результату записи фрагмента.</returns>
        public async Task<bool> SaveFileChunk(Guid fileUid, long position, IFormFile fileChunk,
            CancellationToken ct = default)
        {
            // An empty UID or a missing chunk is refused before the repository is touched; the log
            // line prints the chunk length, which is empty when the chunk is null.
            if (fileUid == Guid.Empty || fileChunk == null)
            {
                _logger.LogInformation($"Попытка записи фрагмента файла с пустым UID или содержимым ({fileUid}, {fileChunk?.Length})");
                return false;
            }
            // Looks the record up with the flag set to false, while the read methods further down
            // pass true.
            var fileInfo = await _repository.GetFileInfo(fileUid, false, ct);
            
            if (fileInfo == null)
            {
                return false;
            }

            // The controller answers with a nullable result, and each of its three values maps
            // differently: true defers to the status update below, false still makes this method
            // return true, and only null makes it return false.
            var result = await _fileController.SaveFileChunk(fileInfo, position, fileChunk, ct);

            if (result == true)
            {
                // When the controller reports true, the caller's result is whatever the repository
                // status update returns, so a failed update turns a written chunk into false.
                return await _repository.UpdateStatus(fileInfo.Uid, true, ct);
            }

            return result != null;
        }
        
        /// <summary>
        /// Сохранить фрагмент файла без расчета хеш-суммы.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="position">Позиция сохраняемого фрагмента</param>
        /// <param name="fileChunk">Содержимое фрагмента.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>true/false по результату записи фрагмента.</returns>
        public async Task<bool> SaveFileChunkWithoutHash(Guid fileUid, long position, IFormFile fileChunk,
            CancellationToken ct = default)
        {
            if (fileUid == Guid.Empty || fileChunk == null)
            {
                _logger.LogInformation($"Попытка записи фрагмента файла с пустым UID или содержимым ({fileUid}, {fileChunk?.Length})");
                return false;
            }
            var fileInfo = await _repository.GetFileInfo(fileUid, false, ct);
            
            if (fileInfo == null)
            {
                return false;
            }

            // Same guard and lookup as SaveFileChunk; here the hash is left until the whole file
            // is thought to be present.
            var result = await _fileController.SaveFileChunkWithoutHash(fileInfo, position, fileChunk);

            if (result == true)
            {
                // Completion is judged only from this chunk's end offset against the declared
                // size, for example FileSize 1000 with a chunk at position 900 of length 100 gives
                // 1000 >= 1000 and finishes the file, while position 0 with length 500 does not.
                // Any chunk that reaches the end triggers this, whether or not earlier chunks have
                // arrived, so the hash covers only what is stored at that moment.
                if ((position + fileChunk.Length) >= fileInfo.FileSize)
                {
                    // The hash is taken from the stored content, then IsReady and FileHash are set
                    // on the loaded record and written back in one UpdateFileInfo call.
                    var hash = _fileController.CreateHash(fileInfo);
                    fileInfo.IsReady = true;
                    fileInfo.FileHash = hash;
                    await _repository.UpdateFileInfo(fileInfo);
                }
            }
            // As in SaveFileChunk, only a null controller result yields false; the outcome of
            // UpdateFileInfo does not affect the return value.
            return result != null;
        }

        /// <summary>
        /// Получить содержимое файла.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Поток с содержимым файла.</returns>
        public async Task<FileStream> GetFile(Guid fileUid, CancellationToken ct = default)
        {
            // An empty UID returns null without a database call.
            if (fileUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка чтения фрагмента файла с пустым UID");
                return null;
            }
            // Reads the record with the flag set to true; a missing record is logged as an error
            // and gives null.
            var fileInfo = await _repository.GetFileInfo(fileUid, true, ct);
            
            if (fileInfo == null)
            {
                _logger.LogError(new NullReferenceException("Не найдено инфо о файле"), $"Попытка загрузить фрагмент файла, не существующего в базе данных - {fileUid}");
                return null;
            }
            
            // The stream comes straight from the controller, so the caller must dispose it to
            // release the underlying file.
            var file = await _fileController.GetFile(fileInfo);

            return file;
        }

        /// <summary>
        /// Получить архив со всеми файлами для объекта.
        /// </summary>
        /// <param name="objectUid">Uid объекта.</param>
        /// <param name="fileTypeId">Тип файла.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Архив с файлами объекта.</returns>
        public async Task<Stream> GetFilesArchiveForObject(Guid objectUid, AppFileTypes? fileTypeId, CancellationToken ct = default)
        {
            // An empty object UID gives null without logging.
            if (objectUid == Guid.Empty)
            {
                return null;
            }

            try
            {
                // Goes through the public GetFilesForObject, so a null list from the repository
                // ends the call with null.
                var objFiles = await GetFilesForObject(objectUid, fileTypeId);

                if (objFiles == null)
                {
                    return null;
                }

                // The whole archive is built in memory, so its size grows with the combined
                // compressed size of all the object's files.
                var tempFolder = new MemoryStream();

                // leaveOpen is true so that disposing the ZipArchive, which writes the archive's
                // central directory, leaves the MemoryStream open for the caller to read.
                using (var zip = new ZipArchive(tempFolder, ZipArchiveMode.Create, true))
                {
                    foreach (var file in objFiles)
                    {
                        // Each source stream is disposed once it is copied; a file whose content
                        // the controller cannot open is skipped, and the archive just lacks that
                        // entry.
                        using (var fileStream = await _fileController.GetFile(file))
                        {
                            if (fileStream == null)
                            {
                                continue;
                            }

                            // Entries are named after the stored file name.
                            using var zipFile = zip.CreateEntry(file.Name, CompressionLevel.Optimal).Open();

                            fileStream.CopyTo(zipFile);
                        }
                    }
                }

                // Rewinds the stream after the archive is finished so the caller reads from the
                // first byte.
                tempFolder.Position = 0;

                return tempFolder;
            }
            catch (Exception e)
            {
                // Any failure while listing, reading or compressing discards the partial archive
                // and returns null after logging the object UID.
                _logger.LogError(e, $"Не удалось загрузить все файлы объекта \"{objectUid}\"");
                return null;
            }
        }

        /// <summary>
        /// Получить миниатюру содержимого файла.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Поток с миниатюрой файла.</returns>
        public async Task<FileStream> GetFilePreview(Guid fileUid, CancellationToken ct = default)
        {
            // Same lookup path as GetFile, with the controller asked for a preview stream instead
            // of the content; here the cancellation token reaches the controller.
            if (fileUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка чтения фрагмента файла с пустым UID");
                return null;
            }
            var fileInfo = await _repository.GetFileInfo(fileUid, true, ct);
            
            if (fileInfo == null)
            {
                _logger.LogError(new NullReferenceException("Не найдено инфо о файле"), $"Попытка загрузить фрагмент файла, не существующего в базе данных - {fileUid}");
                return null;
            }
            
            var file = await _fileController.GetFilePreview(fileInfo, ct);

            return file;
        }

        /// <summary>
        /// Добавить информацию о файле.
        /// </summary>
        /// <param name="objUid">Uid объекта.</param>
        /// <param name="fileInfo">Информация о файле.</param>
        /// <param name="clientIp">IP адрес.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Информация о загружаемом файле.</returns>
        public async Task<DocFile> AddFileInfo(Guid objUid, DocFile fileInfo, string clientIp, CancellationToken ct = default) =>
            await AddFileInfoWithType(objUid, null, null, fileInfo, clientIp, ct);
        
        /// <summary>
        /// AddFileInfo calls this with both type arguments null. An empty object UID or a null
        /// record returns null and creates nothing.
        /// </summary>
        public async Task<DocFile> AddFileInfoWithType(Guid objUid, AppObjectTypes? objectTypeId, AppFileTypes? fileTypeId, DocFile fileInfo, string clientIp, CancellationToken ct = default)
        {
            if (objUid == Guid.Empty || fileInfo == null)
            {
                _logger.LogInformation($"Попытка добавить несуществующее инфо о файле или не указана привязка к объекту. Файл {fileInfo?.Name}, объект {objUid}");
                return null;
            }

            var resultFileInfo = await _repository.AddFileInfo(objUid, objectTypeId, fileTypeId, fileInfo, ct);

            if (resultFileInfo != null)
            {
                // The Upload audit is written only when the repository returns a record, and it
                // names that record's AuthorUid rather than any caller, stamped with local server
                // time.
                await _repository.AuditCreate(resultFileInfo.Uid, resultFileInfo.AuthorUid, clientIp, DateTime.Now, FileActionType.Upload);
            }
            
            return resultFileInfo;
        }

        /// <summary>
        /// Удалить файл.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="userName">Имя пользователя, запросившего операцию.</param>
        /// <param name="clientIp">IP адрес.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>true/false по результату удаления файла.</returns>
        public async Task<bool> DeleteFile(Guid fileUid, string userName, string clientIp, CancellationToken ct = default)
        {
            // Both the UID and the user name are required; the log prints an empty string for a
            // missing name.
            if (fileUid == Guid.Empty || string.IsNullOrEmpty(userName))
            {
                _logger.LogInformation($"Попытка удаления несуществующего файла или не указан пользователь, запросивший действие. Файл {fileUid}, пользователь {(string.IsNullOrEmpty(userName) ? String.Empty :  userName)}");
                return false;
            }

            // The user is looked up before any change, so an unknown name returns false and leaves
            // the file untouched.
            var user = await _usersService.GetUser(userName, ct);

            if (user == null)
            {
                return false;
            }
            
            // The file is marked deleted before its record is read back. Auditing and removal of
            // stored content happen only if the mark succeeded and that read still finds the record.
            var resultFileDelete = await _repository.MarkAsDeleted(fileUid, ct);

            // This read passes false for the repository flag, the same value the chunk writers
            // use.
            var resultFileInfo = await _repository.GetFileInfo(fileUid, false);

            if (resultFileDelete && resultFileInfo != null)
            {
                await _repository.AuditCreate(resultFileInfo.Uid, user.Uid, clientIp, DateTime.Now, FileActionType.Delete);
                
                // Content is removed only after the Delete audit entry is written.
                await _fileController.DeleteFile(resultFileInfo);
            }
            // The result reports only the deletion mark; the audit and the content removal do not
            // change it.
            return resultFileDelete;
        }
        
        /// <summary>
        /// Удалить файлы-шаблоны.
        /// </summary>
        /// <param name="docVersUid">UID версии документа.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>true/false по результату удаления файлов.</returns>
        public async Task<bool> DeleteTemplates(Guid? docVersUid, CancellationToken ct = default)
        {
            // A null or empty version UID is refused with false.
            if (docVersUid == null || docVersUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка удаления шаблонных файлов без указания Guid версии документа");
                return false;
            }

            // Loads all of the version's files with no type filter, then keeps those whose
            // IsTemplate is true.
            var files = await _repository.GetFilesForObject(docVersUid.Value, null, ct);

            if (files == null)
            {
                return false;
            }
            
            foreach (var file in files.Where(x=>x.IsTemplate==true))
            {
                // Stops at the first mark that fails and returns false, leaving earlier templates
                // deleted. With three templates where the second fails, the first is marked and
                // its content removed, the second stays unmarked and the third is not reached.
                var isFileDeleted = await _repository.MarkAsDeleted(file.Uid, ct);

                if (!isFileDeleted)
                {
                    return isFileDeleted;
                }

                await _fileController.DeleteFile(file);
            }

            // Also true when the version has no template files at all.
            return true;
        }

        /// <summary>
        /// Получить информацию о файле.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="userName">Имя пользователя, запросившего операцию.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <param name="clientIp">IP адрес.</param>
        /// <returns>Информация о файле.</returns>
        public async Task<DocFile> GetFileInfo(Guid fileUid, string userName, string clientIp = "", CancellationToken ct = default )
        {
            // A user name is required even though only the audit uses it.
            if (string.IsNullOrEmpty(userName))
            {
                _logger.LogInformation($"Попытка запроса информации о существующем файле от неуказанного пользователя");
                return null;
            }
            
            // A missing file returns null without looking up the user or writing an audit.
            var resultFileInfo = await GetFileInfo(fileUid, ct);

            if (resultFileInfo != null)
            {
                // An unknown user makes the call return null even though the file was found, and
                // no audit is written.
                var user = await _usersService.GetUser(userName, ct);

                if (user == null)
                {
                    return null;
                }

                // Every successful info request by a user is recorded as a Download action.
                await _repository.AuditCreate(resultFileInfo.Uid, user.Uid, clientIp, DateTime.Now, FileActionType.Download);
            }

            return resultFileInfo;
        }
        
        /// <summary>
        /// Получить информацию о файле.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Информация о файле.</returns>
        public async Task<DocFile> GetFileInfo(Guid fileUid, CancellationToken ct = default)
        {
            // Passes no validation of its own, so an empty UID goes to the repository as is, and
            // the flag is true as in the other reads.
            var resultFileInfo = await _repository.GetFileInfo(fileUid, true, ct);

            return resultFileInfo;
        }

        /// <summary>
        /// Получить список файлов для объекта.
        /// </summary>
        /// <param name="objUid">UID объекта.</param>
        /// <param name="fileTypeId">Тип файла</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>Список вложений объекта.</returns>
        public async Task<IEnumerable<DocFile>> GetFilesForObject(Guid objUid, AppFileTypes? fileTypeId, CancellationToken ct = default)
        {
            // An empty object UID is logged and gives null rather than an empty list.
            if (objUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка запроса списка файлов для несуществующего объекта");
                return null;
            }

            var resultFilesList = await _repository.GetFilesForObject(objUid, fileTypeId, ct);

            return resultFilesList;
        }
        
        /// <summary>
        /// Same guard as GetFilesForObject, but the list comes from the repository call that also
        /// returns records marked as deleted.
        /// </summary>
        public async Task<IEnumerable<DocFile>> GetFilesForObjectWithDeleted(Guid objUid, AppFileTypes? fileTypeId, CancellationToken ct = default)
        {
            if (objUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка запроса списка файлов для несуществующего объекта");
                return null;
            }

            var resultFilesList = await _repository.GetFilesForObjectWithDeleted(objUid, fileTypeId, ct);

            return resultFilesList;
        }

        /// <summary>
        /// The paging arguments and object type go to the repository unchecked.
        /// </summary>
        public async Task<IEnumerable<DocFile>> GetFilesForTypeLazy(LazyLoadArgs args,
            AppObjectTypes? objectType, CancellationToken ct = default)
        {
            var resultFilesList = await _repository.GetFilesForTypeLazy(args, objectType, ct);

            return resultFilesList;
        }
        
        /// <summary>
        /// Uses the same arguments as GetFilesForTypeLazy so that the count matches that query; the
        /// nullable count is returned as the repository gives it.
        /// </summary>
        public async Task<int?> GetFilesForTypeLazyCount(LazyLoadArgs args,
            AppObjectTypes? objectType, CancellationToken ct = default)
        {
            var resultFilesList = await _repository.GetFilesForTypeLazyCount(args, objectType, ct);

            return resultFilesList;
        }

        /// <summary>
        /// Получить историю обращений к файлу.
        /// </summary>
        /// <param name="fileUid">UID файла.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>История обращений к файлу.</returns>
        public async Task<IEnumerable<DocFileAudit>> GetFileActions(Guid fileUid, CancellationToken ct = default)
        {
            // An empty file UID is logged and gives null rather than an empty history.
            if (fileUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка запроса списка действий для несуществующего файла");
                return null;
            }

            var resultFilesAuditList = await _repository.GetFileActions(fileUid, ct);
            
            return resultFilesAuditList;
        }

        /// <summary>
        /// Получить историю обращения к файлам объекта.
        /// </summary>
        /// <param name="objectUid">UID объекта.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>История обращений к файлам объекта.</returns>
        public async Task<IEnumerable<DocFileAudit>> GetFileActionsForObject(Guid objectUid, CancellationToken ct = default)
        {
            // Same guard as GetFileActions, applied to the object UID.
            if (objectUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка запроса истории обращения к файлам для несуществующего объекта");
                return null;
            }

            var resultFilesAuditList = await _repository.GetFileActionsForObject(objectUid, ct);
            
            return resultFilesAuditList;
        }
        
        /// <summary>
        /// Обновить комментарий к файлу
        /// </summary>
        /// <param name="docFileUid">UID файла.</param>
        /// <param name="comment">Комментарий к файлу.</param>
        /// <param name="ct">Токен отмены.</param>
        /// <returns>true/false - результат обновления.</returns>
        public async Task<bool> UpdateComment(Guid? docFileUid, string comment, CancellationToken ct = default)
        {
            // Only the UID is checked; the comment text, including null or empty, is passed to the
            // repository as is.
            if (docFileUid == null || docFileUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка обновить описание для несуществующего файла");
                return false;
            }

            var resultFilesAuditList = await _repository.UpdateComment(docFileUid.Value, comment, ct);
            
            return resultFilesAuditList;
        }
    }
}
