/*
 * Reads, creates, updates and deletes document numerators through NumerationRepository, generates
 * document numbers, and stores or queries registry entries. A numerator pairs a template with a
 * counter. Templates point at counters by CounterId, and one counter may be shared by several
 * templates. Add and update store a new counter before its template so the template can carry the
 * counter's id, and update and remove delete a counter that fewer than two templates use. Most
 * methods catch every exception, log it and return null, false or an empty string, but the four
 * registry methods let exceptions propagate.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Numeration.Repository;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Numeration;

[SphereService(ServiceLifetime.Scoped)]
public class NumerationService
{
    private readonly NumerationRepository _repository;
    private readonly ILogger<NumerationService> _logger;

    public NumerationService(NumerationRepository repository, ILogger<NumerationService> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Looks up the template first, then loads its counter by the template's CounterId. Returns
    /// null when no template matches or when any step throws. The counter returned by
    /// GetCounterById is paired without a null check.
    /// </summary>
    public async Task<DocNumeration?> GetDocNumeration(int type, int subtype, int kind, Guid orgUnitUid, CancellationToken ct = default)
    {
        try
        {
            // The repository takes kind first, so the argument order differs from this method's
            // signature.
            var template = await _repository.GetTemplate(kind, type, subtype, orgUnitUid, ct);

            if (template is null)
            {
                _logger.LogInformation("Шаблон нумератора не найден");
                return null;
            }

            var counter = await _repository.GetCounterById(template.CounterId, ct);

            var numeration = new DocNumeration(template, counter);

            return numeration;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка поиска нумератора");
            return null;
        }
    }
    
    /// <summary>
    /// Returns null when either repository list is null or on an exception.
    /// </summary>
    public async Task<IEnumerable<DocNumeration>?> GetDocNumerations(CancellationToken ct = default)
    {
        try
        {
            var templates = await _repository.GetDocNumerationTemplates(ct);
            if (templates is null)
                return null;

            var counters = await _repository.GetDocNumerationCounters(ct);
            if (counters is null)
                return null;

            var actualTemplates = new List<DocNumeration>();

            // Pairs templates with counters by CounterId, grouped in counter order. A template
            // whose CounterId matches no loaded counter is left out. For example, counters 1 and 2
            // with templates A(1), B(1) and C(3) give [A+1, B+1], and C is dropped.
            foreach (var counter in counters)
            {
                var filtered = templates.Where(w => w.CounterId == counter.Id);

                foreach (var docNumerationTemplate in filtered)
                {
                    var actualTemplate = new DocNumeration(docNumerationTemplate, counter);
                    actualTemplates.Add(actualTemplate);
                }
            }

            return actualTemplates;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения нумераторов документа");
            return null;
        }
    }

    public async Task<IEnumerable<DocNumerationCounters>?> GetCounters(CancellationToken ct = default)
    {
        try
        {
            return await _repository.GetDocNumerationCounters(ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка получения счетчиков нумератора документов");
            return null;
        }
    }

    /// <summary>
    /// Asks the repository for exactly one number and returns the first. An empty string stands for
    /// both "nothing generated" and a caught exception.
    /// </summary>
    public async Task<string> GeneratedDocNumeration(Guid docUID, int type, int subtype, int kind,
        Guid orgUnitUid, Guid userUid, string userName, CancellationToken ct = default)
    {
        try
        {
            var result = await _repository.GeneratedDocNumerations(docUID, type, subtype, kind, orgUnitUid,
                                        userUid, userName, 1, ct);
            return result.FirstOrDefault() ?? string.Empty;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка генерации номера документа");
            return string.Empty;
        }
    }

    /// <summary>
    /// Batch form of the method above. Returns whatever the repository yields for count numbers, or
    /// null on an exception.
    /// </summary>
    public async Task<IEnumerable<string>?> GeneratedDocNumerations(Guid docUID, int type, int subtype, int kind,
        Guid orgUnitUid, Guid userUid, string userName, int count, CancellationToken ct = default)
    {
        try
        {
            return await _repository.GeneratedDocNumerations(docUID, type, subtype, kind, orgUnitUid,
                userUid, userName, count, ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка генерации номера документа");
            return null;
        }
    }

    /// <summary>
    /// A counter Id of 0 means the counter is not stored yet. It is inserted first, and the
    /// template's CounterId is then set from whichever counter is current before the template is
    /// inserted. The same object is returned with both parts replaced by the repository's results.
    /// </summary>
    public async Task<DocNumeration?> AddDocNumeration(DocNumeration? docNumeration, CancellationToken ct = default)
    {
        if (docNumeration is null)
            return null;

        try
        {
            if (docNumeration.Counter.Id == 0)
            {
                var counter = await _repository.AddNewCounter(docNumeration.Counter, ct);
                docNumeration.Counter = counter;
            }

            docNumeration.Template.CounterId = docNumeration.Counter.Id;
            var template = await _repository.AddNewTemplate(docNumeration.Template, ct);
            docNumeration.Template = template;

            return docNumeration;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка добавления нумератора документа");
            return null;
        }
    }

    public async Task<DocNumeration?> UpdateDocNumeration(DocNumeration? docNumeration, CancellationToken ct = default)
    {
        if (docNumeration is null)
            return null;

        try
        {
            DocNumerationCounters? counterResult;

            // A new counter (Id 0) is inserted and the template is relinked to it. A stored
            // counter is updated after any relinking.
            if (docNumeration.Counter.Id == 0)
            {
                counterResult = await _repository.AddNewCounter(docNumeration.Counter, ct);
                if(counterResult is null)
                    return null;
                
                docNumeration.Template.CounterId = counterResult.Id;
            }
            else
            {
                // The template is being moved to a different stored counter, so its previous
                // counter is checked for other users before the link changes.
                if (docNumeration.Template.CounterId != docNumeration.Counter.Id)
                {
                    var templatesCount = await _repository.GetTemplatesByCouterId(docNumeration.Template.CounterId, ct);
                    
                    // Fewer than two means no other template shares the old counter. For example,
                    // if counter 5 serves templates 10 and 11, moving template 10 keeps counter 5.
                    // If only template 10 used it, counter 5 is deleted.
                    if (templatesCount is null || templatesCount.Count() < 2)
                        await _repository.RemoveCounterById(docNumeration.Template.CounterId, ct);
                    
                    docNumeration.Template.CounterId = docNumeration.Counter.Id;
                }

                counterResult = await _repository.UpdateDocNumerationCounter(docNumeration.Counter, ct);
            }

            var template = await _repository.UpdateDocNumerationTemplate(docNumeration.Template, ct);
            // Builds a fresh pair from the repository's returned template and counter rather than
            // returning the input object.
            var result = new DocNumeration(template, counterResult);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка обновления нумератора документа");
            return null;
        }
    }

    /// <summary>
    /// Returns false when the template is not found or on an exception. Otherwise it returns the
    /// repository's result for deleting the template.
    /// </summary>
    public async Task<bool> RemoveDocNumeration(int templateId, CancellationToken ct = default)
    {
        try
        {
            var template = await _repository.GetTemplate(templateId, ct);
            if (template is null)
                return false;

            var templatesCount = await _repository.GetTemplatesByCouterId(template.CounterId, ct);
            
            // Same sharing rule as in update: the counter goes first when this template is its
            // only user, then the template is deleted.
            if (templatesCount is null || templatesCount.Count() < 2)
                await _repository.RemoveCounterById(template.CounterId, ct);
            
            var result = await _repository.RemoveTemplateById(templateId, ct);
            
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка удаления нумератора документа");
            return false;
        }
    }

    /// <summary>
    /// A null input is logged and gives null. Repository exceptions are not caught here.
    /// </summary>
    public async Task<AppNumerationRegistry?> AddNumeratorRegistry(AppNumerationRegistry? numerationRegistry,
        CancellationToken ct = default)
    {
        if (numerationRegistry is null)
        {
            _logger.LogError("Попытка регистрации несуществующего номера документа");
            return null;
        }

        var result = await _repository.AddNumerationRegistry(numerationRegistry, ct);
        return result;
    }

    /// <summary>
    /// Same null handling as the add method. Exceptions from the repository reach the caller.
    /// </summary>
    public async Task<AppNumerationRegistry?> UpdateNumerationRegistry(AppNumerationRegistry? numerationRegistry,
        CancellationToken ct = default)
    {
        if (numerationRegistry is null)
        {
            _logger.LogError("Попытка обновления несуществующего зарегистрированного номера документа");
            return null;
        }

        var result = await _repository.UpdateNumerationRegistry(numerationRegistry, ct);
        return result;
    }

    /// <summary>
    /// A missing date_generated selects the repository overload without a date. skippedOnly false
    /// asks for entries regardless of skipped state.
    /// </summary>
    public async Task<IEnumerable<AppNumerationRegistry>?>
        GetNumerationRegistry(int? type, int? subtype, int? kind, DateTime? date_generated, 
                CancellationToken ct = default)
        => date_generated == null
            ? await _repository.GetNumerationRegistry(type, subtype, kind, skippedOnly: false, ct)
            : await _repository.GetNumerationRegistry(type, subtype, kind, date_generated.Value, skippedOnly: false, ct);

    /// <summary>
    /// Same overload choice as GetNumerationRegistry, but passes skippedOnly true.
    /// </summary>
    public async Task<IEnumerable<AppNumerationRegistry>?> GetSkippedNumerationRegistry(
        int? type, int? subtype, int? kind, DateTime? date_generated, CancellationToken ct = default)
        => date_generated == null
            ? await _repository.GetNumerationRegistry(type, subtype, kind, skippedOnly: true, ct)
            : await _repository.GetNumerationRegistry(type, subtype, kind, date_generated.Value, skippedOnly: true, ct);
}
