/*
 * Stores uploaded files on disk, assembles them from chunks and serves them back, optionally as
 * PDF previews. Upload chunks are written to the temp directory, named after the file's uid and
 * the chunk's byte position. Once their combined size reaches the declared size, they are joined
 * in position order into the working directory, checked against a hash if one is given, and
 * deleted. A stored file's path is built as working dir + info.Path + uid, and GetFile,
 * GetFilePreview, CreateHash and DeleteFile all read it from there. The constructor creates both
 * root directories; subdirectories are created when needed.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.File.Services.Converting;
using Microsoft.Extensions.Options;

namespace Pelrinor.Sphere.Api.File.Services.File.FileController;

public class FileControllerService
{
    #region private fields

    private readonly FileServiceOptions _serviceOptions;
    private readonly ConvertingService _convertingService;
    private readonly ILogger<FileControllerService> _logger;

    /// <summary>
    /// Extensions whose preview is converted to PDF. GetFilePreview lowercases the name's extension
    /// before looking it up, so entries must be lowercase and start with a dot.
    /// </summary>
    private static readonly string[] _fileExtensionsForConvert = { ".doc", ".docx", ".docm", ".dot", ".dotm", ".dotx", ".odt",
    ".rtf", ".txt", ".csv", ".dbf", ".dif", ".ods", ".prn", ".slk", ".xls", ".xlsx", ".xlsm", ".xlmx", ".xlt", ".xltm",
    ".xltx", ".xlw" };

    #endregion

    #region public constructor

    public FileControllerService(IOptions<FileServiceOptions> options, ConvertingService convertingService, ILogger<FileControllerService> logger)
    {
        _serviceOptions = options.Value;
        _convertingService = convertingService;
        _logger = logger;

        // CreateDirectory also creates missing parent folders, so nested configured paths work.
        // Folders for each info.Path are created later by the methods that write there.
        if (!Directory.Exists(_serviceOptions.WorkingDirPath))
            Directory.CreateDirectory(_serviceOptions.WorkingDirPath);

        if (!Directory.Exists(_serviceOptions.TempDirPath))
            Directory.CreateDirectory(_serviceOptions.TempDirPath);
    }

    #endregion

    #region public methods

    /// <summary>
    /// Returns null instead of throwing when the file is missing or cannot be opened. The caller
    /// owns the returned stream and must dispose it. FileShare.Read lets several downloads read the
    /// same file at once.
    /// </summary>
    public Task<FileStream?> GetFile(DocFile info)
    {
        // The file on disk is named by uid, not by info.Name. The name is used only in log
        // messages and, in GetFilePreview, for the extension.
        var source = new FileInfo(Path.Combine(_serviceOptions.WorkingDirPath, info.Path, info.Uid.ToString()));
        if (!source.Exists)
        {
            _logger.LogError($"Не найдена физическая копия файла - {Path.Combine(info.Path,
                info.Name)}");
            return Task.FromResult<FileStream?>(null);
        }

        try
        {
            return Task.FromResult<FileStream?>(new FileStream(source.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка отправки фрагмента файла - {info.Uid}. Размер - {info.FileSize} bytes");
            return Task.FromResult<FileStream?>(null);
        }
    }

    /// <summary>
    /// Returns the stored file unchanged, or a cached or freshly converted PDF for the listed
    /// extensions. Returns null if the source is missing, the conversion yields nothing or any I/O
    /// step fails.
    /// </summary>
    public async Task<FileStream?> GetFilePreview(DocFile info, CancellationToken ct)
    {
        var source = new FileInfo(Path.Combine(_serviceOptions.WorkingDirPath, info.Path, info.Uid.ToString()));
        if (!source.Exists)
        {
            _logger.LogError($"Не найдена физическая копия файла - {Path.Combine(info.Path,
                info.Name)}");
            return null;
        }

        try
        {
            FileStream? result;

            var extension = Path.GetExtension(info.Name);
            // Example: "Report.DOCX" gives ".DOCX", lowercased to ".docx", which matches the list.
            // "photo.png" takes the else branch and returns the original bytes. A name with no
            // extension gives an empty string, which is not in the list.
            if (_fileExtensionsForConvert.Contains(extension.ToLower()))
            {
                // The cache folder sits beside the source. Example: working/a/b/{uid} is cached as
                // working/a/b/pdf/{uid}.pdf.
                var previewPath = Path.Combine(source.DirectoryName ?? string.Empty, "pdf");
                if (!Directory.Exists(previewPath))
                    Directory.CreateDirectory(previewPath);

                var fileName = Path.Combine(previewPath, $"{info.Uid}.pdf");
                // An existing PDF is served as it is, without converting again.
                if (System.IO.File.Exists(fileName))
                {
                    result = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                else
                {
                    Stream? preview;
                    // The source stream is closed as soon as the conversion returns, before the
                    // PDF stream is read.
                    using (var file = new FileStream(source.FullName, FileMode.Open, FileAccess.Read,
                               FileShare.Read))
                    {
                        // The extension is passed without its dot and in its original case, for
                        // example "DOCX".
                        preview = await _convertingService.ConvertToPdf(file, extension.TrimStart('.'), ct);
                    }

                    // A null result from the converter means no cache file is written, so the next
                    // request tries the conversion again.
                    if (preview == null)
                        return null;

                    using (preview)
                    {
                        // The PDF is copied to a unique temp name first and then moved into place.
                        // fileName therefore appears only after a full copy, and two requests
                        // converting at once do not write into the same file. With overwrite set
                        // to true, the last move wins.
                        var tempName = $"{fileName}.{Guid.NewGuid():N}.tmp";
                        try
                        {
                            using (var pdfFile = new FileStream(tempName, FileMode.Create))
                            {
                                await preview.CopyToAsync(pdfFile, ct);
                            }

                            System.IO.File.Move(tempName, fileName, true);
                            result = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Ошибка при записи PDF файла");
                            // This removes the partial temp file. File.Delete does not throw if
                            // the file was never created.
                            System.IO.File.Delete(tempName);
                            return null;
                        }
                    }
                }
            }
            else
            {
                result = new FileStream(source.FullName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка отправки фрагмента файла - {info.Uid}. Размер - {info.FileSize} bytes");
            return null;
        }
    }

    /// <summary>
    /// Returns true when this chunk completed the file and the merged file passed the hash check,
    /// false while more data is awaited, and null on any error. That includes a hash mismatch
    /// thrown by MergeFile. Re-sending the same position overwrites that chunk file, so a repeated
    /// chunk is not counted twice.
    /// </summary>
    public async Task<bool?> SaveFileChunk(DocFile info, long position, IFormFile fileChunk, CancellationToken ct)
    {
        var dir = Path.Combine(_serviceOptions.TempDirPath, info.Path);
        try
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var file = new FileStream(Path.Combine(dir, $"{info.Uid}_{position}"), FileMode.Create))
            {
                await fileChunk.CopyToAsync(file, ct);
            }

            // Completion is judged by the stored chunks together reaching the declared size, so the
            // merge runs only once every chunk has arrived, in whatever order. Example: FileSize
            // 10000, chunks of 8000 and 2000 give 10000 and trigger the merge.
            if (AllChunksSaved(dir, info.Uid, info.FileSize))
            {
                return await MergeFile(info.Path, info.Uid, info.FileHash);
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка сохранения фрагмента файла {info.Uid}");
            return null;
        }
    }

    private static bool AllChunksSaved(string dir, Guid fileUid, long? fileSize)
    {
        // Sums the lengths of all "{uid}_*" files in dir. If fileSize is null, the lifted >=
        // comparison is false, so the merge never starts.
        return Directory.GetFiles(dir, $"{fileUid}_*").Sum(x => new FileInfo(x).Length) >= fileSize;
    }

    private async Task<bool> MergeFile(string pathName, Guid fileUid, string fileHash)
    {
        // Chunks are sorted by the number after the last underscore, read as a long. A plain
        // string sort would put "_10000" before "_8000"; the numeric sort puts it after. A suffix
        // that is not a number makes long.Parse throw, and SaveFileChunk then returns null.
        var files = Directory
            .GetFiles(Path.Combine(_serviceOptions.TempDirPath, pathName), $"{fileUid}_*")
            .OrderBy(x => long.Parse(x.Substring(x.LastIndexOf('_') + 1, x.Length - x.LastIndexOf('_') - 1)));

        var path = Path.Combine(_serviceOptions.WorkingDirPath, pathName);
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        _logger.LogInformation($"Сборка файла {Path.Combine(_serviceOptions.WorkingDirPath,
            pathName, fileUid.ToString())}, фрагментов - {files.Count()}");

        // FileMode.Create truncates any earlier merge result for the same uid; the merge runs only
        // once the stored chunks cover the whole file.
        using (var file = new FileStream(Path.Combine(path, fileUid.ToString()), FileMode.Create))
        {
            // The chunks are appended in sorted order, and each chunk file is deleted once it has
            // been copied.
            foreach (var chunk in files)
            {
                using (var partFile = new FileStream(chunk, FileMode.Open, FileAccess.Read,
                           FileShare.Read))
                {
                    await partFile.CopyToAsync(file);
                }

                // A failed chunk delete is only logged, so the merge still goes on.
                try
                {
                    System.IO.File.Delete(chunk);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Ошибка удаления фрагмента файла {chunk} при сборке фрагментов файла");
                }
            }
        }

        // The hash is checked only after the file is written and the chunks are deleted. On a
        // mismatch the merged file stays in the working directory, and the exception reaches
        // SaveFileChunk, which logs it and returns null.
        if (DocFile.CheckHash(Path.Combine(path, fileUid.ToString()), fileHash))
        {
            _logger.LogInformation($"Файл {Path.Combine(_serviceOptions.WorkingDirPath, pathName,
                fileUid.ToString())} собран");
            return true;
        }

        throw new InvalidOperationException($"Хэш файла {fileUid} не совпадает с указанным");
    }

    /// <summary>
    /// Works like SaveFileChunk but takes no cancellation token and merges without a hash check. It
    /// returns true, false or null under the same rules.
    /// </summary>
    public async Task<bool?> SaveFileChunkWithoutHash(DocFile info, long position, IFormFile fileChunk)
    {
        var dir = Path.Combine(_serviceOptions.TempDirPath, info.Path);
        try
        {
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            using (var file = new FileStream(Path.Combine(dir, $"{info.Uid}_{position}"), FileMode.Create))
            {
                await fileChunk.CopyToAsync(file);
            }

            if (AllChunksSaved(dir, info.Uid, info.FileSize))
            {
                return await MergeFileWithoutHash(info.Path, info.Uid);
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка сохранения фрагмента файла {info.Uid}");
            return null;
        }
    }

    /// <summary>
    /// Uses the same ordering and joining as MergeFile, with no hash check. It returns true
    /// whenever no exception is thrown.
    /// </summary>
    private async Task<bool> MergeFileWithoutHash(string pathName, Guid fileUid)
    {
        var files = Directory
            .GetFiles(Path.Combine(_serviceOptions.TempDirPath, pathName), $"{fileUid}_*")
            .OrderBy(x => long.Parse(x.Substring(x.LastIndexOf('_') + 1, x.Length - x.LastIndexOf('_') - 1)));

        var path = Path.Combine(_serviceOptions.WorkingDirPath, pathName);
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        _logger.LogInformation($"Сборка файла {Path.Combine(_serviceOptions.WorkingDirPath,
            pathName, fileUid.ToString())}, фрагментов - {files.Count()}");

        using (var file = new FileStream(Path.Combine(path, fileUid.ToString()), FileMode.Create))
        {
            foreach (var chunk in files)
            {
                using (var partFile = new FileStream(chunk, FileMode.Open, FileAccess.Read,
                           FileShare.Read))
                {
                    await partFile.CopyToAsync(file);
                }

                try
                {
                    System.IO.File.Delete(chunk);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, $"Ошибка удаления фрагмента файла {chunk} при сборке фрагментов файла");
                }
            }
        }

        _logger.LogInformation($"Файл {Path.Combine(_serviceOptions.WorkingDirPath, pathName,
            fileUid.ToString())} собран");
        return true;
    }

    /// <summary>
    /// On any failure, such as a missing file, it logs the error and returns an empty string
    /// instead of throwing.
    /// </summary>
    public string CreateHash(DocFile docFile)
    {
        try
        {
            return DocFile.CreateHash(Path.Combine(_serviceOptions.WorkingDirPath, docFile.Path, docFile.Uid.ToString()));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Ошибка создания хэша файла {docFile.Uid}");
            return string.Empty;
        }
    }

    /// <summary>
    /// When DeletePhysicalFiles is off, it reports success without touching the disk. File.Delete
    /// does not throw for a missing file, so a file that is already gone also counts as success.
    /// </summary>
    public Task<bool> DeleteFile(DocFile info)
    {
        if (!_serviceOptions.DeletePhysicalFiles)
            return Task.FromResult(true);

        try
        {
            _logger.LogInformation($"Удаление физической копии файла {info.Uid} - {info.Name}");
            System.IO.File.Delete(Path.Combine(_serviceOptions.WorkingDirPath, info.Path, info.Uid.ToString()));
            return Task.FromResult(true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления физической копии файла {info.Uid} - {info.Name}");
            return Task.FromResult(false);
        }
    }

    #endregion
}
