using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Main.Services.RequestRecipient;

/// <summary>
/// Scoped service that forwards to the repository. A null argument is answered with null and never
/// reaches the database.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class RequestRecipientService
{
    private readonly Repository.RequestRecipientRepository _repository;
    private readonly ILogger<RequestRecipientService> _logger;
    
    public RequestRecipientService(Repository.RequestRecipientRepository repository, ILogger<RequestRecipientService> logger) =>
        (_repository, _logger) = (repository, logger);

    /// <summary>
    /// Получить количество записей в представлении SupportRequestView
    /// </summary>
    /// <param name="args">Аргументы для фильтрации: фильтр по начальной дате, фильтр по конечной дате, фильтр на числовое поле, тип сортировки(по возрастанию или по убыванию с числовым полем)</param>
    public async Task<int?> GetRequestsRecipientsRecordsCountAsync(LazyLoadArgs args, CancellationToken ct = default) =>
        await _repository.GetRequestsRecipientsRecordsCountAsync(args, ct);

    /// <summary>
    /// Получить значения из представления SupportRequestView
    /// </summary>
    /// <param name="args">Аргументы для фильтрации: фильтр по начальной дате, фильтр по конечной дате, фильтр на числовое поле, тип сортировки(по возрастанию или по убыванию с числовым полем)</param>
    public async Task<IEnumerable<SupportRequestView>?> GetRequestsRecipientsLazy(LazyLoadArgs args)
    {
        // Null args return null, the same value the repository returns when the query fails, so
        // callers cannot tell the two cases apart.
        if (args == null)
            return null;
        
        return await _repository.GetRequestsRecipientsLazy(args);
    }
    /// <summary>
    /// Обновить значения в таблице заявок
    /// </summary>
    /// <param name="requestRecipient">Обновлённая заявка</param>
    public async Task<SupportRequestView> UpdateRequestRecipient(SupportRequestView requestRecipient)
    {
        // A null request returns null without any database call. Callers must treat null as
        // "nothing was saved", both here and when the repository fails.
        if (requestRecipient == null)
        {
            _logger?.LogInformation("Попытка обновления несуществующей заявки");
            return null;
        }
        
        return await _repository.UpdateRequestRecipient(requestRecipient);
    }

    /// <summary>
    /// Добавить заявку в таблицу заявок
    /// </summary>
    /// <param name="requestRecipient">Добавляемая заявка</param>
    public async Task<SupportRequestView> AddRequestRecipient(SupportRequestView requestRecipient)
    {
        // Same rule as for updates: a null request is not passed on and the result is null.
        if (requestRecipient == null)
        {
            _logger?.LogInformation("Попытка добавления несуществующей заявки");
            return null;
        }

        return await _repository.AddRequestRecipient(requestRecipient);
    }
}
