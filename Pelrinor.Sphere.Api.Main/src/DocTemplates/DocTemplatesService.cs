/*
 * Combines a repository of document templates and their per-document fill data, a template
 * renderer and a file store into null-checking service methods. The main path, CreateDocument by
 * data id, loads the data row, then that row's template, renders the template with the stored data
 * into a stream, and uploads the stream as a file on the row's document version. The other methods
 * turn a missing id or argument into an early null, call the repository, and cast between
 * repository entities and Json models in both directions.
 */
using Pelrinor.Sphere.Api.Data.DocumentTemplates;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files;
using Pelrinor.Sphere.Api.Main.Services.DocTemplates.Repository;
using Pelrinor.Sphere.Api.Main.Services.Files;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates;

[SphereService(ServiceLifetime.Scoped)]
public class DocTemplatesService
{
    private readonly DocTemplatesRepository _repository;
    private readonly TemplatesFilesService _templatesFilesService;
    private readonly FilesService _filesService;

    public DocTemplatesService(TemplatesFilesService templatesFilesService, DocTemplatesRepository repository, FilesService filesService)
    {
        _templatesFilesService = templatesFilesService;
        _repository = repository;
        _filesService = filesService;
    }

    /// <summary>
    /// Создать документ из шаблона docx и залить в нашу базу
    /// </summary>
    public async Task<bool> CreateDocument(int? templateDataId, CancellationToken ct = default)
    {
        // Each missing input ends the method with false: no id, no data row, a row without a
        // document version, no template, or a template with an empty name.
        if (templateDataId is null)
            return false;

        var templateData = await _repository.GetTemplateData(templateDataId.Value, ct);
        if (templateData is null || !templateData.DocumentVersUid.HasValue)
            return false;

        // The template id is read from the data row, so the template can only be fetched after the
        // row has been loaded.
        var template = await _repository.GetTemplate(templateData.TemplateId, ct);
        if (template is null || string.IsNullOrEmpty(template.Name))
            return false;

        Stream? stream;
        // The using block disposes the rendered stream after the upload, even on the early false
        // returns inside it.
        using (stream = await _templatesFilesService.CreateDocument(template, templateData.TemplateData, ct))
        {
            if (stream is null)
                return false;

            // The file is attributed to the data row's author and attached to its document
            // version. Its name is the template name plus ".pdf", so a template named "Contract"
            // yields "Contract.pdf".
            var file = await _filesService.UploadTemplateFile(stream, templateData.AuthorUid, template.Name+".pdf",
                templateData.DocumentVersUid.Value, "Сферабайт. Файл был автоматически создан из шаблона", ct);

            if(file is null)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Unlike the id-based overload, this renders from the given data and template path but stores
    /// nothing. The stream is returned undisposed, so closing it is left to the caller.
    /// </summary>
    public async Task<Stream?> CreateDocument(ITemplateData? templateData, string templatePath, CancellationToken ct = default)
    {
        if (templateData is null || string.IsNullOrEmpty(templatePath))
            return null;

        var stream = await _templatesFilesService.CreateDocument(templateData, templatePath, ct);

        return stream;
    }

    /// <summary>
    /// Получить шаблон
    /// </summary>
    public async Task<JsonTemplate?> GetTemplate(int? templateId, CancellationToken ct = default)
    {
        if (!templateId.HasValue)
            return null;

        var templates = await _repository.GetTemplate(templateId.Value, ct);
        return (JsonTemplate?)templates;
    }

    public async Task<IEnumerable<JsonTemplate>?> GetTemplates(int? docTypeId, int? docSubTypeId, CancellationToken ct = default)
    {
        var templates = await _repository.GetTemplates(docTypeId, docSubTypeId, ct);
        // Select is deferred, so each entity is converted only when the result is enumerated. A
        // null from the repository stays null rather than becoming an empty sequence.
        return templates?.Select(x => (JsonTemplate)x);
    }

    /// <summary>
    /// Проверка существования шаблона документа по его версии (SIGN-3955 DEV-472)
    /// </summary>
    public async Task<bool?> CheckDocTemplateData(Guid? docVersUid, CancellationToken ct = default)
    {
        // A null id returns null, which callers can tell apart from a false answer from the
        // repository.
        if (docVersUid is null)
            return null;

        var templateData = await _repository.CheckDocTemplateData(docVersUid.Value, ct);

        return templateData;
    }

    /// <summary>
    /// Получить данные документа из таблицы с доп. данными шаблона
    /// </summary>
    public async Task<JsonTemplateData?> GetTemplateData(int? templateDataId, CancellationToken ct = default)
    {
        if (!templateDataId.HasValue)
            return null;
        
        var templateData = await _repository.GetTemplateData(templateDataId.Value, ct);
        return (JsonTemplateData?)templateData;
    }

    /// <summary>
    /// Получить данные документа из таблицы с доп. данными шаблона
    /// </summary>
    public async Task<JsonTemplateData?> GetTemplateData(Guid? docVersUid, CancellationToken ct = default)
    {
        if (docVersUid is null)
            return null;

        var templateData = await _repository.GetTemplateData(docVersUid.Value, ct);
        return (JsonTemplateData?)templateData;
    }

    /// <summary>
    /// Создать данные документа по шаблону, помещается в таблицу с доп. данными шаблона
    /// </summary>
    public async Task<JsonTemplateData?> AddTemplateData(JsonTemplateData? data, CancellationToken ct = default)
    {
        if (data is null)
            return null;

        // The Json model is cast to the repository entity for storing, and the entity the
        // repository returns is cast back to a Json model.
        var templateData = await _repository.AddTemplateData((TemplatesData)data, ct);

        return (JsonTemplateData?)templateData;
    }

    /// <summary>
    /// Изменить данные документа по шаблону
    /// </summary>
    public async Task<JsonTemplateData?> UpdateTemplateData(JsonTemplateData? data, CancellationToken ct = default)
    {
        if (data is null)
            return null;

        // The conversion works as in AddTemplateData, but the call goes to the repository's update
        // instead of its insert.
        var templateData = await _repository.UpdateTemplateData((TemplatesData)data, ct);

        return (JsonTemplateData?)templateData;

    }
}
