namespace Pelrinor.Sphere.Api.File.Services.File.Repository.Cache;

/// <summary>
/// Ключи в кэше
/// </summary>
public static class Keys
{
    /// <summary>
    /// Ключ для записи в кэше
    /// </summary>
    /// <param name="key">Ключ</param>
    /// <returns>Сформированный ключ</returns>
    public static string File(Guid key)
    {
        // Records and object lists use distinct prefixes, so the same Guid used as both a file key
        // and an object identifier never collides.
        return $"file:{key}";
    }

    /// <summary>
    /// Ключ для списка идентификаторов файлов для объекта
    /// </summary>
    /// <param name="objUid">Идентификатор объекта</param>
    /// <returns>Сформированный ключ</returns>
    public static string FileUidsForObject(Guid objUid)
    {
        // Produces keys such as files-for-object:{objUid}:uids, using the default Guid format with
        // hyphens.
        return $"files-for-object:{objUid}:uids";
    }
}
