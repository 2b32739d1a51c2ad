namespace Pelrinor.Sphere.Api.Main.Configuration;

/// <summary>
/// Настройки шаблонов документов (раздел "DocTemplates")
/// </summary>
public class DocTemplatesConfiguration
{
    /// <summary>
    /// Папка, от которой считаются пути файлов шаблонов
    /// </summary>
    public string Root { get; set; }
}
