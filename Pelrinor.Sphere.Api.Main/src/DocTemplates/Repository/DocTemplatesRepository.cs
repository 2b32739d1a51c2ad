/*
 * Reads and writes document templates and their per-document template data through one scoped
 * sphereContext. Lookups by key go through three static precompiled queries, and every read is
 * no-tracking. Each public method catches any exception, logs it and returns null, so to a caller
 * null means either nothing found or a failure. Adding or updating template data is chosen by the
 * sign of the entity's Id.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates.Repository;

/// <summary>
/// Репозиторий шаблонов документов
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class DocTemplatesRepository
{
    private readonly sphereContext _sphereContext;
    private readonly ILogger<DocTemplatesRepository> _logger;
    
    /// <summary>
    /// Compiled once per process and shared by all instances; only templates whose IsEnabled is
    /// true are returned, so a disabled template reads the same as a missing one.
    /// </summary>
    private static readonly Func<sphereContext, int, CancellationToken, Task<Templates?>> _getTemplateById =
        EF.CompileAsyncQuery((sphereContext context, int templateId, CancellationToken ct) => context.Templates
            .AsNoTracking()
            .FirstOrDefault(x => x.Id == templateId && x.IsEnabled == true)
        );
    
    /// <summary>
    /// Unlike the template query, this lookup has no IsEnabled filter.
    /// </summary>
    private static readonly Func<sphereContext, int, CancellationToken, Task<TemplatesData?>> _getTemplateDataById =
        EF.CompileAsyncQuery((sphereContext context, int templateDataId, CancellationToken ct) => context.TemplatesData
            .AsNoTracking()
            .FirstOrDefault(x => x.Id == templateDataId)
        );
    
    /// <summary>
    /// There is no ordering, so if several rows share a version uid this query does not fix which
    /// one comes back.
    /// </summary>
    private static readonly Func<sphereContext, Guid, CancellationToken, Task<TemplatesData?>> _getTemplateDataByUid =
        EF.CompileAsyncQuery((sphereContext context, Guid docVersUid, CancellationToken ct) => context.TemplatesData
            .AsNoTracking()
            .FirstOrDefault(x => x.DocumentVersUid == docVersUid)
        );

    public DocTemplatesRepository(sphereContext sphereContext, ILogger<DocTemplatesRepository> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Получение шаблона документа
    /// </summary>
    public async Task<Templates?> GetTemplate(int templateId, CancellationToken ct)
    {
        try
        {
            // Null here covers both no enabled template with this id and a database error.
            return await _getTemplateById(_sphereContext, templateId, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения шаблона документа по ID шаблона {Id}", templateId);
            return null;
        }
    }

    /// <summary>
    /// Получение списка шаблонов
    /// </summary>
    public async Task<IEnumerable<Templates>?> GetTemplates(int? docTypeId, int? docSubTypeId, CancellationToken ct)
    {
        try
        {
            // The projection fills only Id, Uid, Name, DocType and DocSubType; every other
            // property keeps its default. No match gives an empty array; null comes only from the
            // catch.
            return await _sphereContext.Templates.AsNoTracking()
                .Where(x => x.DocType == docTypeId 
                            && x.DocSubType == docSubTypeId
                            && x.IsEnabled == true
                ).Select(x => new Templates
                {
                    Id = x.Id,
                    Uid = x.Uid,
                    Name = x.Name,
                    DocType = x.DocType,
                    DocSubType = x.DocSubType
                })
                .ToArrayAsync(ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения шаблонов для документа типа {DocType} подтипа {DocSubType}", docTypeId, docSubTypeId);
            return null;
        }
    }
    
    /// <summary>
    /// Получение данных шаблона документа по ID
    /// </summary>
    public async Task<TemplatesData?> GetTemplateData(int templateDataId, CancellationToken ct)
    {
        try
        {
            return await _getTemplateDataById(_sphereContext, templateDataId, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения данных шаблона по ID данных ${Id}", templateDataId);
            return null;
        }
    }
    
    /// <summary>
    /// Проверка наличия данных шаблона для документа
    /// </summary>
    public async Task<bool?> CheckDocTemplateData(Guid docVersUid, CancellationToken ct)
    {
        try
        {
            // The result has three states: true or false from the database, or null when the query
            // threw.
            var result =
                await _sphereContext.TemplatesData.AsNoTracking().AnyAsync(x => x.DocumentVersUid == docVersUid, ct);
            return result;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения данных шаблона для документа ${Uid}", docVersUid);
            return null;
        }
    }
    
    /// <summary>
    /// Получение данных шаблона документа по UID документа
    /// </summary>
    public async Task<TemplatesData?> GetTemplateData(Guid docVersUid, CancellationToken ct)
    {
        try
        {
            return await _getTemplateDataByUid(_sphereContext, docVersUid, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка получения данных шаблона для документа ${Uid}", docVersUid);
            return null;
        }
    }
    
    /// <summary>
    /// Добавление данных шаблона
    /// </summary>
    public async Task<TemplatesData?> AddTemplateData(TemplatesData data, CancellationToken ct)
    {
        // Only Id 0 or below is treated as new; Id 5, for example, is refused with the same null a
        // failure gives.
        if (data.Id > 0) return null;
        
        try
        {
            // The same instance is returned after SaveChangesAsync, carrying any values the save
            // wrote back into it. If the save throws, the entity stays in the context's change
            // tracker for the rest of the scope.
            _sphereContext.TemplatesData.Add(data);
            await _sphereContext.SaveChangesAsync(ct);
            return data;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления данных для шаблона {TemplateId}", data.TemplateId);
            return null;
        }
    }

    /// <summary>
    /// Обновление данных шаблона
    /// </summary>
    public async Task<TemplatesData?> UpdateTemplateData(TemplatesData data, CancellationToken ct)
    {
        // Only a positive Id can be updated; 0 or a negative value is refused with null.
        if (data.Id <= 0) return null;
        
        try
        {
            // Update attaches the detached instance and marks all its properties modified, so
            // every column is written from data. This is how entities read here with AsNoTracking
            // get saved back.
            _sphereContext.TemplatesData.Update(data);
            await _sphereContext.SaveChangesAsync(ct);
            return data;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка обновления данных для шаблона {TemplateId}", data.TemplateId);
            return null;
        }
    }
}
