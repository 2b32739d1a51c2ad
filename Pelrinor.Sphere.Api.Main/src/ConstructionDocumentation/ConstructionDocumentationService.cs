/*
 * Stores and queries construction documentation: projects, the folders of their sections,
 * information records about files linked to folders, and file signatures. ProjectsForUser filters
 * projects by AuthorUid, and FoldersForUser filters folders by the AuthorUid of their project.
 * Only the methods that take a userUid apply these checks; the others work on any row by its key.
 * Files are reached through AppObjectFile rows that pair a file Uid with a folder Uid, and
 * FolderTree expands a folder into all its nested folders for archiving and deletion. Bulk deletes
 * and the archive update use ExecuteDeleteAsync or ExecuteUpdateAsync, which run directly in the
 * database as separate statements, outside the context's change tracking.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.ConstructionDocumentation;

/// <summary>
/// Сервис технической документации: проекты, папки пространственных разделов, файлы и подписи.
/// Проект принадлежит своему автору: проект, его папки и файлы отдаются и проект сохраняется
/// только для него. Содержимое файла хранит файловый сервер, файл привязан к папке по её Uid
/// (AppObjectFile); здесь хранится информация о файле (CdaFileInfo) и о его подписях.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class ConstructionDocumentationService
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<ConstructionDocumentationService> _logger;

    public ConstructionDocumentationService(sphereContext sphereContext, ILogger<ConstructionDocumentationService> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    // Проекты

    private IQueryable<CdaProject> ProjectsForUser(Guid userUid) =>
        _sphereContext.CdaProject.AsNoTracking().Where(x => x.AuthorUid == userUid);

    public async Task<CdaProject> GetProject(int id, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // The author filter is applied before the id match, so another author's project gives
            // null exactly as a missing id does.
            return await ProjectsForUser(userUid).FirstOrDefaultAsync(x => x.Id == id, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения проекта {id}");
            return null;
        }
    }

    public async Task<IEnumerable<CdaProject>> GetProjectsLazy(LazyLoadArgs args, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // LazyLoadAsync receives a query that is already filtered by author, so paging and
            // sorting only ever see the user's own projects.
            return await ProjectsForUser(userUid).LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения lazy списка проектов");
            return null;
        }
    }

    public async Task<int?> GetProjectsCountAsync(LazyLoadArgs args, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // The count is built on the same author-filtered base query as GetProjectsLazy.
            return await ProjectsForUser(userUid).LazyGetCountAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения количества проектов");
            return null;
        }
    }

    public async Task<CdaProject> AddProject(CdaProject item, CancellationToken ct = default)
    {
        try
        {
            // A Uid is generated only when the caller left it empty, and a given Uid is kept.
            // AuthorUid is stored as supplied, so the caller decides who owns the new project.
            if (item.Uid == Guid.Empty) item.Uid = Guid.NewGuid();
            _sphereContext.CdaProject.Add(item);
            await _sphereContext.SaveChangesAsync(ct);
            return item;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления проекта {item?.Name}");
            return null;
        }
    }

    /// <summary>
    /// Сохраняет проект своего автора; автор и Uid проекта не меняются.
    /// </summary>
    public async Task<CdaProject> UpdateProject(CdaProject item, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // The lookup matches Id and author together, so the id of another author's project is
            // handled as absent and nothing is written.
            var stored = await _sphereContext.CdaProject.FirstOrDefaultAsync(x => x.Id == item.Id && x.AuthorUid == userUid, ct);
            if (stored == null)
            {
                _logger.LogInformation($"Попытка сохранить отсутствующий или чужой проект {item.Id}");
                return null;
            }

            (item.Uid, item.AuthorUid) = (stored.Uid, stored.AuthorUid);
            // The line above copies the stored Uid and AuthorUid into the input, so SetValues,
            // which copies every matching property of item onto the tracked row, leaves them
            // unchanged. As a side effect the caller's object is modified. The tracked row, not
            // the input, is returned.
            _sphereContext.Entry(stored).CurrentValues.SetValues(item);
            await _sphereContext.SaveChangesAsync(ct);
            return stored;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка сохранения проекта {item?.Id}");
            return null;
        }
    }

    /// <summary>
    /// Удаляет проект своего автора с его папками и информацией об их файлах.
    /// </summary>
    public async Task<bool> DeleteProject(CdaProject item, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // Folder Uids are collected first because file information is found through the links
            // of these folders. For another author's project this list is empty, nothing is
            // deleted in the next step, and the project delete below affects zero rows, so the
            // method returns false.
            var folderUids = await FoldersForUser(item.Id, userUid).Select(x => x.Uid).ToArrayAsync(ct);
            await DeleteFileInfos(folderUids, ct);
            // The result is true only when a project row was actually deleted.
            return await ProjectsForUser(userUid).Where(x => x.Id == item.Id).ExecuteDeleteAsync(ct) > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления проекта {item?.Id}");
            return false;
        }
    }

    // Папки пространственных разделов

    private IQueryable<CdaFolder> FoldersForUser(int projectId, Guid userUid) =>
        _sphereContext.CdaFolder.AsNoTracking().Where(x => x.ProjectId == projectId && x.Project.AuthorUid == userUid);

    public async Task<IEnumerable<CdaFolder>> GetFolders(int projectId, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            return await FoldersForUser(projectId, userUid).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения папок проекта {projectId}");
            return null;
        }
    }

    public async Task<IEnumerable<CdaFolder>> GetFoldersForSection(int projectId, int sectionId, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            return await FoldersForUser(projectId, userUid).Where(x => x.SectionId == sectionId).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения папок раздела {sectionId} проекта {projectId}");
            return null;
        }
    }

    public async Task<CdaFolder> GetFolder(Guid uid, CancellationToken ct = default)
    {
        try
        {
            // Looks the folder up by Uid alone, without checking the author of its project.
            return await _sphereContext.CdaFolder.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == uid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения папки {uid}");
            return null;
        }
    }

    public async Task<CdaFolder> AddFolder(CdaFolder item, CancellationToken ct = default)
    {
        try
        {
            // The same Uid rule as in AddProject applies.
            if (item.Uid == Guid.Empty) item.Uid = Guid.NewGuid();
            _sphereContext.CdaFolder.Add(item);
            await _sphereContext.SaveChangesAsync(ct);
            return item;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления папки {item?.Name}");
            return null;
        }
    }

    /// <summary>
    /// Сохраняет папку по её Uid; папка, отправленная в архив или из него, уводит с собой
    /// информацию о файлах своих и вложенных папок.
    /// </summary>
    public async Task<CdaFolder> UpdateFolder(CdaFolder item, CancellationToken ct = default)
    {
        try
        {
            var stored = await _sphereContext.CdaFolder.FirstOrDefaultAsync(x => x.Uid == item.Uid, ct);
            if (stored == null)
            {
                _logger.LogInformation($"Попытка сохранить отсутствующую папку {item.Uid}");
                return null;
            }

            // The flag is compared before SetValues overwrites the stored row, because after the
            // copy both sides would hold the same value.
            var archivedChanged = stored.IsArchived != item.IsArchived;
            // The row is found by Uid, so the caller may send Id 0. Copying the stored Id into the
            // input keeps SetValues from trying to change the key of the tracked row, which EF
            // Core rejects.
            item.Id = stored.Id;
            _sphereContext.Entry(stored).CurrentValues.SetValues(item);
            await _sphereContext.SaveChangesAsync(ct);
            if (archivedChanged)
            {
                // This runs after the save, so stored holds the new flag. The file information
                // records linked to this folder and to every nested folder get that IsArchived
                // value in one database update. The nested folders' own IsArchived is not changed
                // here.
                await FileInfos(await FolderTree(stored.Uid, ct))
                    .ExecuteUpdateAsync(x => x.SetProperty(f => f.IsArchived, stored.IsArchived), ct);
            }
            return stored;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка сохранения папки {item?.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Uid папки и всех вложенных в неё папок.
    /// </summary>
    private async Task<List<Guid>> FolderTree(Guid uid, CancellationToken ct)
    {
        var uids = new List<Guid>();
        // The tree is walked level by level, with one query per level. For example, folder A with
        // children B and C, where C has a child D, gives the queries [B, C], then [D], then an
        // empty result, and the method returns [A, B, C, D]. The starting Uid is included even if
        // no folder has it.
        for (var level = new[] { uid }; level.Length > 0;)
        {
            uids.AddRange(level);
            // Folders without a ParentUid never match here, so a walk never climbs to top-level
            // folders other than the start.
            level = await _sphereContext.CdaFolder.Where(x => x.ParentUid != null && level.Contains(x.ParentUid.Value))
                .Select(x => x.Uid).ToArrayAsync(ct);
        }
        return uids;
    }

    /// <summary>
    /// Удаляет папку с вложенными папками и информацией об их файлах.
    /// </summary>
    public async Task<bool> DeleteFolder(CdaFolder item, CancellationToken ct = default)
    {
        try
        {
            var uids = await FolderTree(item.Uid, ct);
            // File information is deleted while the folders still exist, because it is located
            // through the AppObjectFile links of these folders. After that, every folder in the
            // tree is removed in one statement.
            await DeleteFileInfos(uids, ct);
            // The result is false when no folder row matched, for example when the Uid is unknown.
            return await _sphereContext.CdaFolder.Where(x => uids.Contains(x.Uid)).ExecuteDeleteAsync(ct) > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления папки {item?.Uid}");
            return false;
        }
    }

    // Файлы

    /// <summary>
    /// Готовые и не удалённые файлы, привязанные к папкам.
    /// </summary>
    private IQueryable<DocFile> FilesOf(IQueryable<CdaFolder> folders)
    {
        // folderUids stays an IQueryable, so the folder filter becomes a subquery of a single
        // database query. The cast to Guid? matches the nullable ObjectUid of the link.
        var folderUids = folders.Select(x => (Guid?)x.Uid);
        return _sphereContext.DocFile.AsNoTracking()
            .Where(x => x.IsReady && x.Deleted != true && x.AppObjectFiles.Any(l => folderUids.Contains(l.ObjectUid)));
    }

    private IQueryable<CdaFileInfo> FileInfos(IEnumerable<Guid> folderUids)
    {
        // The .Value calls are translated into SQL rather than run in memory, so null columns do
        // not throw. Links without an ObjectUid simply never match. The query is returned
        // unexecuted so that callers can delete or update through it.
        var fileUids = _sphereContext.AppObjectFile.Where(x => folderUids.Contains(x.ObjectUid.Value)).Select(x => x.FileUid.Value);
        return _sphereContext.CdaFileInfo.Where(x => fileUids.Contains(x.FileUid));
    }

    /// <summary>
    /// The delete runs as a single statement in the database, and entities already tracked by the
    /// context are not updated by it.
    /// </summary>
    private Task<int> DeleteFileInfos(IEnumerable<Guid> folderUids, CancellationToken ct) =>
        FileInfos(folderUids).ExecuteDeleteAsync(ct);

    public async Task<IEnumerable<DocFile>> GetFilesForProject(int projectId, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            // FoldersForUser applies the author check inside the subquery, so only files in the
            // user's own project folders are returned.
            return await FilesOf(FoldersForUser(projectId, userUid)).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения файлов проекта {projectId}");
            return null;
        }
    }

    public async Task<IEnumerable<DocFile>> GetFilesForSection(int projectId, int sectionId, Guid userUid, CancellationToken ct = default)
    {
        try
        {
            return await FilesOf(FoldersForUser(projectId, userUid).Where(x => x.SectionId == sectionId)).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения файлов раздела {sectionId} проекта {projectId}");
            return null;
        }
    }

    public async Task<DocFile> GetFile(Guid uid, CancellationToken ct = default)
    {
        try
        {
            // A file marked Deleted gives null, the same as a missing one. Unlike FilesOf, this
            // does not check IsReady and does not require a link to a folder.
            return await _sphereContext.DocFile.AsNoTracking().FirstOrDefaultAsync(x => x.Uid == uid && x.Deleted != true, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения файла {uid}");
            return null;
        }
    }

    public async Task<CdaFileInfo> GetFileInfo(int id, CancellationToken ct = default)
    {
        try
        {
            // Looks the record up by Id alone, with no author check.
            return await _sphereContext.CdaFileInfo.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения информации о файле {id}");
            return null;
        }
    }

    public async Task<CdaFileInfo> AddFileInfo(CdaFileInfo item, CancellationToken ct = default)
    {
        try
        {
            // The same Uid rule as in AddProject applies.
            if (item.Uid == Guid.Empty) item.Uid = Guid.NewGuid();
            _sphereContext.CdaFileInfo.Add(item);
            await _sphereContext.SaveChangesAsync(ct);
            return item;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка добавления информации о файле {item?.FileUid}");
            return null;
        }
    }

    public async Task<CdaFileInfo> UpdateFileInfo(CdaFileInfo item, CancellationToken ct = default)
    {
        try
        {
            // Unlike UpdateProject and UpdateFolder, nothing is copied back into the input before
            // SetValues. Every property the caller sends, including Uid and FileUid, overwrites
            // the stored value.
            var stored = await _sphereContext.CdaFileInfo.FirstOrDefaultAsync(x => x.Id == item.Id, ct);
            if (stored == null)
            {
                _logger.LogInformation($"Попытка сохранить отсутствующую информацию о файле {item.Id}");
                return null;
            }

            _sphereContext.Entry(stored).CurrentValues.SetValues(item);
            await _sphereContext.SaveChangesAsync(ct);
            return stored;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка сохранения информации о файле {item?.Id}");
            return null;
        }
    }

    public async Task<bool> DeleteFileInfo(int id, CancellationToken ct = default)
    {
        try
        {
            // The result is false when no record has this id.
            return await _sphereContext.CdaFileInfo.Where(x => x.Id == id).ExecuteDeleteAsync(ct) > 0;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления информации о файле {id}");
            return false;
        }
    }

    // Подписи

    public async Task<bool> AddSignatures(IEnumerable<CdaSignatureInfo> items, CancellationToken ct = default)
    {
        try
        {
            // The input is materialised once so that the generated Uids are set on the same
            // objects that are added. A lazily built sequence could otherwise yield new objects on
            // the second enumeration.
            var signatures = items.ToArray();
            // Only empty Uids are replaced; Uids given by the caller are kept.
            foreach (var signature in signatures.Where(x => x.Uid == Guid.Empty)) signature.Uid = Guid.NewGuid();
            _sphereContext.CdaSignatureInfo.AddRange(signatures);
            // All signatures go in one SaveChangesAsync, which on a relational provider runs in a
            // single transaction, so a failed insert saves none of them. An empty input saves
            // nothing and still returns true.
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка сохранения подписей файла");
            return false;
        }
    }

    public async Task<IEnumerable<CdaSignatureInfo>> GetSignatures(Guid docFileUid, CancellationToken ct = default)
    {
        try
        {
            // All signatures of the file are returned, with no ordering applied.
            return await _sphereContext.CdaSignatureInfo.AsNoTracking().Where(x => x.DocFileUid == docFileUid).ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения подписей файла {docFileUid}");
            return null;
        }
    }
}
