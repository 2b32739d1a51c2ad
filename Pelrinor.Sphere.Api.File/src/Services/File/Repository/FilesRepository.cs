/*
 * Stores and reads file records and their links to application objects through one EF Core
 * context, with a per-file cache keyed by file Uid in front of the reads by object. Reads by
 * object first collect file Uids from the link table, then take each file from the cache or, on a
 * miss, from the database through GetFileInfo, and put that row into the cache. Writes reach the
 * database first and then the cache: AddFileInfo stores the new entry, while UpdateFileInfo and
 * UpdateStatus remove entries so the next read reloads them. File action audit records are written
 * to and read from their own table. The write methods catch exceptions, log them and return null
 * or false rather than throwing.
 */
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.DataAccess;
using Pelrinor.Sphere.Api.File.Services.File.Repository.Cache;
using Pelrinor.Sphere.Api.File.Services.Users;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.File.Services.File.Repository;

public class FilesRepository
{
    /// <summary>
    /// Shared by every method, so an entity tracked by one call stays in the change tracker for
    /// later calls on the same repository unless it is detached.
    /// </summary>
    private readonly sphereContext _db;
    private readonly FilesCache _cache;
    private readonly ILogger<FilesRepository> _logger;
    private readonly UsersService _usersService;

    public FilesRepository(sphereContext sphereContext, FilesCache cacheService, UsersService usersService,
        ILogger<FilesRepository> logger)
    {
        _db = sphereContext;
        _cache = cacheService;
        _usersService = usersService;
        _logger = logger;
    }

    /// <summary>
    /// With isReady null the readiness test is dropped; otherwise the row must have exactly that
    /// IsReady value. Deleted is not checked, so a deleted row can still be returned.
    /// </summary>
    public async Task<DocFile?> GetFileInfo(Guid fileUid, bool? isReady, CancellationToken ct = default)
    {
        // Read untracked: UpdateStatus attaches its own copy of the same row in this context.
        var file = await _db.DocFile.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == fileUid && (isReady == null || x.IsReady == isReady), cancellationToken: ct);

        if (file is null)
        {
            return null;
        }

        return file;
    }

    /// <summary>
    /// A null Deleted or IsArchived passes the "!= true" tests, because EF Core keeps C# null
    /// semantics in the translated SQL.
    /// </summary>
    public async Task<IEnumerable<DocFile>> GetFilesForTypeLazy(LazyLoadArgs args, AppObjectTypes? objectType,
        CancellationToken ct)
    {
        // Comparing with objectType makes a null type match only links whose ObjectTypeId is
        // null.
        return await _db.DocFile.Where(x =>
                x.Deleted != true && !x.IsOtherObject && x.IsReady == true && x.IsArchived != true &&
                x.AppObjectFiles.Any(z => z.ObjectTypeId == objectType))
            .HandleLazyArgs(args)
            .ToArrayAsync(cancellationToken: ct);
    }

    /// <summary>
    /// Uses the same filter as GetFilesForTypeLazy, so a count matches its list only while the two
    /// filters stay identical.
    /// </summary>
    public async Task<int?> GetFilesForTypeLazyCount(LazyLoadArgs args, AppObjectTypes? objectType,
        CancellationToken ct)
    {
        return await _db.DocFile.Where(x =>
                x.Deleted != true && !x.IsOtherObject && x.IsReady == true && x.IsArchived != true &&
                x.AppObjectFiles.Any(z => z.ObjectTypeId == objectType))
            .LazyGetCountAsync(args, ct);
    }

    // Метод для получения файлов по объекту
    public async Task<IEnumerable<DocFile>> GetFilesForObject(Guid objUid, AppFileTypes? fileTypeId, CancellationToken ct)
    {
        // The file type is kept on the link (AddFileInfo), so the filter reads it there.
        var ids = await _db.AppObjectFile.Where(x => x.ObjectUid == objUid && (fileTypeId == null || x.FileTypeId == fileTypeId))
            .Select(x => (Guid) x.FileUid).ToArrayAsync(cancellationToken: ct);

        // Example: links to A (cached, ready), B (cached, Deleted true) and C (not cached, IsReady
        // false) give [A]. B is dropped by the check below, and C is dropped because GetFileInfo
        // finds no ready row.
        var files = new List<DocFile>();
        // A file linked to the object more than once appears once per link, since ids is not
        // de-duplicated.
        foreach (var fileUid in ids)
        {
            var docfile = await _cache.GetEntry(fileUid, ct);

            if (docfile is not null)
            {
                //объект был удален или файл не готов?
                if (docfile.Deleted is true || !docfile.IsReady)
                {
                    continue;
                }
                
                files.Add(docfile);
            }
            else
            {
                var docFile = await GetFileInfo(fileUid, true, ct);
                
                //файл не готов - пропускаем
                if (docFile is null)
                {
                    continue;
                }
                
                // The result of SetEntry is discarded and not awaited, so the return does not wait
                // on caching.
                _ = _cache.SetEntry(docFile.Uid, docFile);
                files.Add(docFile);
            }
        }
        
        return files;
    }
    
    // Метод для получения файлов по объекту
    public async Task<IEnumerable<DocFile>> GetFilesForObjectWithDeleted(Guid objUid, AppFileTypes? fileTypeId, CancellationToken ct)
    {
        // The file type is kept on the link (AddFileInfo), so the filter reads it there.
        var ids = await _db.AppObjectFile.Where(x => x.ObjectUid == objUid && (fileTypeId == null || x.FileTypeId == fileTypeId))
            .Select(x => (Guid) x.FileUid).ToArrayAsync(cancellationToken: ct);

        var files = new List<DocFile>();
        foreach (var fileUid in ids)
        {
            var docfile = await _cache.GetEntry(fileUid, ct);

            if (docfile is not null)
            {
                // Cached entries are returned whatever their Deleted or IsReady state.
                files.Add(docfile);
            }
            else
            {
                // isReady null loads the row in any state; only a link whose file row is missing
                // is skipped.
                var docFile = await GetFileInfo(fileUid, null, ct);

                if (docFile is null)
                {
                    continue;
                }
                
                _ = _cache.SetEntry(docFile.Uid, docFile);
                files.Add(docFile);
            }
        }
        
        return files;
    }

    public async Task<DocFile?> AddFileInfo(Guid objUid, AppObjectTypes? objectTypeId, AppFileTypes? fileTypeId,
        DocFile fileInfo, CancellationToken ct)
    {
        try
        {
            // The file's author is the link's creator; the user supplies the organization.
            var user = await _usersService.GetUser(fileInfo.AuthorUid, ct);
            
            // Both saves run inside this transaction. If an exception is thrown before
            // CommitAsync, the transaction is disposed uncommitted and neither row is kept.
            await using var transaction = await _db.Database.BeginTransactionAsync(ct);

            _db.DocFile.Add(fileInfo);
            // The file row is saved first, so it exists before the link row that refers to its Uid
            // is inserted.
            await _db.SaveChangesAsync(ct);

            // If the author's user is not found, OrganizationUid is stored as null.
            _db.AppObjectFile.Add(new AppObjectFile
            {
                FileUid = fileInfo.Uid, ObjectUid = objUid, CreatedByMap = 1, DateCreate = DateTime.Now,
                AuthorUid = fileInfo.AuthorUid, ObjectTypeId = objectTypeId, FileTypeId = fileTypeId,
                OrganizationUid = user?.MainOrg
            });
            
            await _db.SaveChangesAsync(ct);

            await transaction.CommitAsync(ct);

            // The cache gets the entry only after the commit, so a failed insert never reaches it.
            _ = _cache.SetEntry(fileInfo.Uid, fileInfo);

            return fileInfo;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при добавлении информации о файле {fileInfo.Name}");
            return null;
        }
    }

    public async Task<DocFile?> UpdateFileInfo(DocFile fileInfo, CancellationToken ct = default)
    {
        try
        {
            // Update marks every property as modified, so the whole row is overwritten with the
            // values in fileInfo.
            _db.DocFile.Update(fileInfo);

            await _db.SaveChangesAsync(ct);

            // The entry is removed rather than replaced, so the next read by object loads the
            // saved row again.
            await _cache.RemoveEntry(fileInfo.Uid);
            
            return fileInfo;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка обновления информации о файле " + fileInfo.Name);
            return null;
        }
    }

    public async Task<bool> UpdateComment(Guid docFileUid, string comment, CancellationToken ct)
    {
        try
        {
            // The row is loaded tracked, and UpdateFileInfo writes it back with the new comment
            // and its other current values.
            var file = await _db.DocFile.FirstOrDefaultAsync(f => f.Uid == docFileUid, cancellationToken: ct);

            if (file is null) return false;

            file.Comment = comment;

            var res = await UpdateFileInfo(file, ct);
            
            return res is not null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления описания файла {docFileUid}");
            return false;
        }
    }

    public async Task<bool> UpdateStatus(Guid fileUid, bool isReady, CancellationToken ct, bool? deleted = null)
    {
        _logger.LogInformation($"Обновление статуса готовности файла {fileUid} - {isReady}");

        try
        {
            // The projection loads only the key. The stub is attached as unchanged, so only the
            // properties marked modified below reach the UPDATE.
            var file = await _db.DocFile.AsNoTracking().Where(x => x.Uid == fileUid).Select(x => new DocFile {Id = x.Id})
                .FirstOrDefaultAsync(cancellationToken: ct);

            if (file is null)
            {
                return false;
            }
            
            _db.Attach(file);
            file.IsReady = isReady;
            // Deleted is written only when given: the stub's null stays unchanged otherwise.
            file.Deleted = deleted;

            // Marks IsReady as modified (Deleted only when it was given), so the UPDATE leaves every
            // other column of the row as it is in the database.
            _db.Entry(file).Property(x => x.IsReady).IsModified = true;
            await _db.SaveChangesAsync(ct);

            // The stub is detached so that its default values are not tracked as the real state of
            // the row for later calls.
            _db.Entry(file).State = EntityState.Detached;
        
            // Only the first linked object is found, so when a file is linked to several objects
            // only one object's Uid list is cleared. CancellationToken.None lets this lookup run
            // after the status is already saved.
            var objectUid = await _db.AppObjectFile.AsNoTracking().Where(x => x.FileUid == fileUid).Select(x => x.ObjectUid)
                .FirstOrDefaultAsync(cancellationToken: CancellationToken.None);

            if (objectUid is { })
            {
                await _cache.RemoveFileUidsForObject((Guid)objectUid);
            }

            // The method returns the cache removal result, so true also depends on the cache and
            // not only on the database update.
            return await _cache.RemoveEntry(fileUid);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка обновления статуса готовности файла {fileUid}, {isReady}");
            return false;
        }
    }

    public async Task<bool> MarkAsDeleted(Guid fileUid, CancellationToken ct)
    {
        // Deletion clears IsReady and sets the Deleted flag.
        return (await UpdateStatus(fileUid, false, ct, true));
    }

    public async Task<IEnumerable<DocFileAudit>> GetFileActions(Guid fileUid, CancellationToken ct)
    {
        // Entries come back oldest first, ordered by DateSaved.
        return await _db.DocFileAudit.AsNoTracking().Where(x => x.FileUid == fileUid)
            .OrderBy(x => x.DateSaved).ToArrayAsync(ct);
    }

    public async Task<IEnumerable<DocFileAudit>> GetFileActionsForObject(Guid objectUid, CancellationToken ct)
    {
        // An object with no links gives an empty Uid list, so the audit query below returns no
        // rows.
        var fileUids = await _db.AppObjectFile.AsNoTracking()
            .Where(x => x.ObjectUid == objectUid)
            .Select(x => (Guid) x.FileUid).ToArrayAsync(ct);

        // Unlike GetFileActions, these rows are not ordered.
        var result = await _db.DocFileAudit.AsNoTracking()
            .Where(x => x.FileUid != null && fileUids.Contains((Guid) x.FileUid)).ToArrayAsync(ct);

        return result;
    }

    public async Task<DocFileAudit?> AuditCreate(Guid fileUid, Guid userUid, string userSystem, DateTime date,
        FileActionType actionType)
    {
        try
        {
            // The user and file lookups take no cancellation token, so the audit record is written
            // even when the caller's request is cancelled.
            var user = await _usersService.GetUser(userUid, CancellationToken.None);
            
            // FileName is null when no file has this Uid; UserUid and UserName are null when the
            // user is not found.
            var log = new DocFileAudit
            {
                FileUid = fileUid,FileName = await _db.DocFile.AsNoTracking().Where(x => x.Uid == fileUid).Select(x => x.Name).FirstOrDefaultAsync(),
                UserUid = user?.Uid, UserName = user?.Login, SystemInfo = userSystem,
                FileActionType = (byte) actionType, DateSaved = date
            };

            _db.DocFileAudit.Add(log);

            await _db.SaveChangesAsync();

            // The record is detached after the save, so the shared context does not keep tracking
            // audit rows.
            _db.Entry(log).State = EntityState.Detached;

            return log;
        }
        catch (Exception e)
        {
            _logger.LogError(e,
                $"Ошибка создания записи аудита. Файл - {fileUid}. Пользователь - {userUid}, IP - {userSystem}. Дата - {date}. Действие с файлом - {actionType}");
            return null;
        }
    }
}
