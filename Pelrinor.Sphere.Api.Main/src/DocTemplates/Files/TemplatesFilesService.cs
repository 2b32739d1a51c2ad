/*
 * Produces a PDF from a document template. Each of the two overloads resolves the template file
 * under the configured root folder and builds commands for it through
 * TemplateCommandsBuilderFactory. OfficeEngine then fills the template into a Word stream, and
 * ConvertingService converts that stream to PDF. Both overloads report any failure, including a
 * missing file, by logging it and returning null instead of throwing.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.DocumentTemplates;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Configuration;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;
using Pelrinor.Sphere.Api.Main.Services.Files;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files;

/// <summary>
/// Сервис
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class TemplatesFilesService
{
    /// <summary />
    private readonly OfficeEngine _officeEngine;

    /// <summary />
    private readonly DocTemplatesConfiguration _options;

    /// <summary />
    private readonly ILogger<TemplatesFilesService> _logger;

    /// <summary />
    private readonly ConvertingService _convertingService;

    /// <summary />
    public TemplatesFilesService(OfficeEngine officeEngine, IOptions<DocTemplatesConfiguration> options, ConvertingService convertingService, ILogger<TemplatesFilesService> logger)
    {
        _officeEngine = officeEngine;
        _options = options.Value;
        _convertingService = convertingService;
        _logger = logger;
    }

    //
    // Публичные методы
    // ----------------------------------------

    /// <summary>
    /// Создать документ
    /// </summary>
    public async Task<Stream?> CreateDocument(Templates template, string templateData, CancellationToken ct)
    {
        try
        {
            // Определение файла шаблона
            var templatePath = Path.Combine(_options.Root, template.TemplateFilePath);
            // A null or empty path, or a path with no file on disk, becomes a
            // FileNotFoundException so it gets the same logging and null result as every other
            // failure; Path.Combine keeps an absolute TemplateFilePath unchanged, so Root applies
            // only to relative paths.
            if (string.IsNullOrEmpty(template.TemplateFilePath) || !File.Exists(templatePath))
            {
                throw new FileNotFoundException($"Не найден физический файл \"{template.TemplateFilePath}\" для шаблона \"{template.Id}\"");
            }

            // Формируем документ
            var fStream = await _officeEngine.CreateDocumentFromTemplate(templatePath, TemplateCommandsBuilderFactory.CreateBuilder(template, templateData), ct);
            // A null stream from the engine, for example when the builder produced no commands,
            // skips conversion and is passed on as null.
            if (fStream == null)
            {
                return null;
            }

            // Конвертируем в PDF
            return await _convertingService.ConvertToPdf(fStream, "docx", ct);
        }

        catch (Exception e)
        {
            // Every exception, including cancellation through ct, ends here, is logged and becomes
            // null, so callers only ever see a null result.
            _logger.LogError(e, "Ошибка формирования файла документа");
            return null;
        }
    }

    /// <summary>
    /// Создать документ
    /// </summary>
    public async Task<Stream?> CreateDocument(ITemplateData templateData, string? templateFilePath, CancellationToken ct)
    {
        try
        {
            // Определение файла шаблона
            var templatePath = Path.Combine(_options.Root, templateFilePath ?? string.Empty);
            // Unlike the overload above, a null path is replaced with an empty string before
            // combining, so Path.Combine never receives null and this check reports it as a
            // missing file.
            if (string.IsNullOrEmpty(templateFilePath) || !File.Exists(templatePath))
            {
                throw new FileNotFoundException($"Не найден физический файл \"{templateFilePath}\" для шаблона \"{templateData}\"");
            }

            // Формируем документ
            var fStream = await _officeEngine.CreateDocumentFromTemplate(templatePath, TemplateCommandsBuilderFactory.CreateBuilder(templateData), ct);
            if (fStream == null)
            {
                return null;
            }

            // Конвертируем в PDF
            return await _convertingService.ConvertToPdf(fStream, "docx", ct);
        }

        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка формирования файла документа");
            return null;
        }
    }
}
