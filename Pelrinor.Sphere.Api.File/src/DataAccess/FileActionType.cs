namespace Pelrinor.Sphere.Api.File.DataAccess;

/// <summary>
/// Действие с файлом, код DocFileAudit.FileActionType.
/// </summary>
public enum FileActionType : byte
{
    Upload = 1,
    Download = 2,
    Delete = 3
}
