using Pelrinor.Sphere.Api.Data.Logging;
using Pelrinor.Sphere.Api.Data.ModelsAudit;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.Main.Services.Monitoring.Repository;
using Pelrinor.Sphere.Api.RabbitMq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RabbitMQ.Client;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Main.Services.Monitoring;

/// <summary>
/// Сервис мониторинга
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class MonitoringService
{
	private readonly MonitoringRepository _repository;
	private readonly IRabbitMqPool _rabbitMqPool;
	private readonly RabbitMqLogConfig _logConfig;
	private readonly ILogger<MonitoringService> _logger;

	public MonitoringService(MonitoringRepository repository, IOptions<RabbitMqLogConfig> options,
		IRabbitMqPool rabbitMqPool, ILogger<MonitoringService> logger)
	{
		_repository = repository;
		_logConfig = options.Value;
		_rabbitMqPool = rabbitMqPool;
		_logger = logger;
	}

	/// <summary>
	/// получить историю по id
	/// </summary>
	/// <param name="objUid">id объекта</param>
	/// <param name="ct">токен</param>
	public async Task<IEnumerable<AppObjectChange>?> GetChangesForObject(Guid objUid, CancellationToken ct = default)
	{
		// An empty id returns null without querying the repository.
		if (objUid == Guid.Empty) return null;
		var result = await _repository.GetChangesForObject(objUid, ct);
		return result;
	}

	/// <summary>
	/// получить историю по массиву id
	/// </summary>
	/// <param name="objUids">id объектов</param>
	/// <param name="ct">токен</param>
	public async Task<IEnumerable<AppObjectChange>?> GetChangesForObjectArray(Guid[] objUids, CancellationToken ct = default)
	{
		var result = await _repository.GetChangesForObjectArray(objUids, ct);
		return result;
	}

	/// <summary>
	/// внести историю объекта
	/// </summary>
	/// <param name="change">история изменений</param>
	/// <param name="ct">токен</param>
	public async Task<AppObjectChange?> AddChangeForObject(AppObjectChange change, CancellationToken ct = default)
	{
		// A null argument returns null and writes nothing.
		if (change is null) return null;
		var result = await _repository.AddChangeForObject(change, ct);
		return result;
	}

	/// <summary>
	/// получить действия пользователя
	/// </summary>
	/// <param name="filter">фильтр</param>
	/// <param name="ct">токен</param>
	public async Task<IEnumerable<MonActivity>?> GetUserActions(UserActivityFilter filter, CancellationToken ct = default)
	{
		if (filter is null) return null;
		var result = await _repository.GetUserActions(filter, ct);
		return result;
	}

	/// <summary>
	/// внести действия пользователя
	/// </summary>
	/// <param name="activity">Активность</param>
	/// <param name="ct">токен</param>
	public async Task<MonActivity?> AddUserAction(MonActivity activity, CancellationToken ct = default)
	{
		if (activity is null) return null;
		var result = await _repository.AddUserAction(activity, ct);
		return result;
	}

	/// <summary>
	/// получить действия пользователя по документу
	/// </summary>
	/// <param name="docId">Код документа</param>
	/// <param name="ct">токен</param>
	public async Task<IEnumerable<DocActivity>?> GetDocActions(int docId, CancellationToken ct = default)
	{
		var result = await _repository.GetDocActions(docId, ct);
		return result;
	}

	/// <summary>
	/// внести действия пользователя по документу
	/// </summary>
	/// <param name="activity">активность</param>
	/// <param name="ct">токен</param>
	public async Task<DocActivity?> AddDocAction(DocActivity activity, CancellationToken ct = default)
	{
		if (activity is null) return null;
		var result = await _repository.AddDocAction(activity, ct);
		return result;
	}

	/// <summary>
	/// внести в действия изменение задачи
	/// </summary>
	/// <param name="taskId">id задачи</param>
	/// <param name="title">название задачи</param>
	public Task<MonActivity?> EditTask(int taskId, string? title) =>
		AddUserAction(TaskActivity(taskId, title, "Изменение задачи", DateTime.Now));

	/// <summary>
	/// внести в действия смену статуса задачи
	/// </summary>
	/// <param name="taskId">id задачи</param>
	/// <param name="title">название задачи</param>
	/// <param name="acceptDate">дата смены статуса</param>
	public Task<MonActivity?> ChangeTaskStatus(int taskId, string? title, DateTimeOffset acceptDate) =>
		AddUserAction(TaskActivity(taskId, title, "Изменение статуса задачи", acceptDate.LocalDateTime));

	/// <summary>
	/// внести в действия удаление задачи
	/// </summary>
	/// <param name="taskId">id задачи</param>
	public Task<MonActivity?> RemoveTask(int taskId) =>
		AddUserAction(TaskActivity(taskId, null, "Удаление задачи", DateTime.Now));

	private static MonActivity TaskActivity(int taskId, string? title, string actionName, DateTime date) =>
		new() { Name = title ?? $"{taskId}", ActionName = actionName, TypeName = "ProTask", Comment = $"{taskId}", DateAdd = date };

	/// <summary>
	/// добавить лог из клиентской части
	/// </summary>
	/// <param name="log">лог сообщения</param>
	/// <param name="userName">имя пользователя</param>
	/// <param name="userIp">ip пользователя</param>
	/// <param name="userAgent">user agent</param>
	public async Task<bool> AddClientLog(LogMessage log, string? userName, string? userIp, string? userAgent)
	{
		if (log is null) return false;

		// With log forwarding disabled, the entry is dropped but still reported as accepted.
		if (!_logConfig.Enabled) return true;

		// Rent and publish use the synchronous RabbitMQ.Client API, so they run on a pool thread
		// instead of blocking the request thread.
		return await Task.Run(() =>
		{
			IModel? model = null;
			try
			{
				// Renting a channel waits at most 10 seconds; on timeout the exception is caught
				// and false is returned.
				using var tokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				model = _rabbitMqPool.Rent(tokenSource.Token);
				// Passive declare throws if the exchange does not exist, so nothing is published
				// to a missing exchange.
				model.ExchangeDeclarePassive(_logConfig.ExchangeName);
				if (!model.IsOpen)
					return false;
				var properties = model.CreateBasicProperties();
				var msg = new ClientLogMessage(log)
				{
					Date = DateTime.Now,
					UserName = userName,
					UserIp = userIp,
					UserAgent = userAgent
				};
				var messageBytes = JsonSerializer.SerializeToUtf8Bytes(msg, new JsonSerializerOptions()
				{
					PropertyNamingPolicy = JsonNamingPolicy.CamelCase
				});
				// User agents containing "spherewpf" (any case) go to the desktop routing key; all
				// others, including a null agent, go to the client key.
				model.BasicPublish(_logConfig.ExchangeName, userAgent?.ToLower().Contains("spherewpf") == true
					? _logConfig.DesktopRoutingKey
					: _logConfig.ClientRoutingKey, true, properties, messageBytes);
				return true;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, $"Can't send client log");
				return false;
			}
			finally
			{
				// Runs on every path, including when Rent threw and model is still null.
				_rabbitMqPool.Return(model);
			}
		});
	}
}
