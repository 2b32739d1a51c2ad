using Pelrinor.Sphere.Api.Data.DocumentTemplates;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;

/// <summary>
/// Движок документов Word: заполняет файл шаблона (.docx) командами шаблона
/// </summary>
public interface IWordEngine
{
    /// <summary>
    /// Заполненный документ .docx, с начала потока
    /// </summary>
    Task<Stream> CreateWordDocument(string templateFilePath, IEnumerable<ITemplateCommand> commands, CancellationToken ct);
}
