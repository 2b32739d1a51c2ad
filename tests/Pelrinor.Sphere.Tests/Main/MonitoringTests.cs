/*
 * Tests MonitoringService through the real container against the audit database and the message
 * broker. Object changes are written, then read back for one object and for several objects,
 * newest first. User and document activities are read back by period, text or document. A client
 * log is published to the logging exchange and picked up from temporary queues bound to the
 * routing keys in the program's logging settings. Missing input is refused.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Logging;
using FilterPeriod = Pelrinor.Sphere.Api.Data.Models.FilterPeriod;
using SecUser = Pelrinor.Sphere.Api.Data.Models.SecUser;
using Pelrinor.Sphere.Api.Data.ModelsAudit;
using Pelrinor.Sphere.Api.Logging.RabbitMq;
using Pelrinor.Sphere.Api.Main.Services.Monitoring;
using RabbitMQ.Client;
using Xunit;

namespace Pelrinor.Sphere.Tests.Main;

/// <summary>
/// Monitoring through MonitoringService as the Main API's container builds it: the audit database
/// (AuditDB) and the broker.
/// </summary>
public class MonitoringTests : IClassFixture<MainApiFactory>
{
    private readonly MainApiFactory _factory;

    public MonitoringTests(MainApiFactory factory)
    {
        _factory = factory;
    }

    /// <summary>
    /// Each call resolves MonitoringService in a fresh scope, so every read goes back to the audit
    /// store.
    /// </summary>
    private Task<T> Monitoring<T>(Func<MonitoringService, Task<T>> call) => _factory.InScope(call);

    [Fact]
    public async Task Changes_of_objects_are_written_and_read_back_newest_first()
    {
        var (first, second) = (Guid.NewGuid(), Guid.NewGuid());
        // Builds a change with a preset Id of 99 and a random saving user; the store replaces the
        // id, as the assertion after the first add shows.
        AppObjectChange Change(Guid objUid, string value, DateTime date) => new()
        {
            Id = 99, ObjUid = objUid, TableName = "DocDocument", Name = "Name", Oldvalue = "old", Newvalue = value,
            Datesave = date, Usersaveuid = Guid.NewGuid()
        };

        var added = await Monitoring(s => s.AddChangeForObject(Change(first, "new", DateTime.Now.AddMinutes(-1))));
        Assert.NotEqual(99, added.Id);
        // The second change is dated a minute after the first, so reading both objects together
        // puts it first.
        await Monitoring(s => s.AddChangeForObject(Change(second, "newer", DateTime.Now)));

        Assert.Equal("new", Assert.Single(await Monitoring(s => s.GetChangesForObject(first))).Newvalue);
        var both = await Monitoring(s => s.GetChangesForObjectArray(new[] { first, second }));
        Assert.Equal(new[] { "newer", "new" }, both.Select(x => x.Newvalue));
    }

    [Fact]
    public async Task Activities_of_users_and_on_documents_are_written_and_read_back_by_filter()
    {
        var suffix = Guid.NewGuid().ToString("N");
        // The user is stored in the main database, and the document activity read back later
        // carries his display name.
        var user = new SecUser { Uid = Guid.NewGuid(), Login = $"mon-{suffix}", Displaytxt = $"Mon user {suffix}" };
        await _factory.InScope<sphereContext, int>(db => { db.SecUser.Add(user); return db.SaveChangesAsync(); });

        await Monitoring(s => s.AddUserAction(new MonActivity { UserUid = user.Uid, Name = $"Вход {suffix}", DateAdd = DateTime.Now }));
        await Monitoring(s => s.AddUserAction(new MonActivity { UserUid = user.Uid, Name = "Выход", DateAdd = DateTime.Now.AddDays(-3) }));
        // The period filter СЕГОДНЯ keeps the entry made now and drops the one dated three days
        // back.
        var filter = new UserActivityFilter { UserUid = user.Uid, Period = FilterPeriod.СЕГОДНЯ };
        Assert.Equal($"Вход {suffix}", Assert.Single(await Monitoring(s => s.GetUserActions(filter))).Name);
        // A fragment of the second name given in capitals finds that entry alone, so the text
        // match does not depend on case.
        filter = new UserActivityFilter { UserUid = user.Uid, FindText = "ВЫХ" };
        Assert.Equal("Выход", Assert.Single(await Monitoring(s => s.GetUserActions(filter))).Name);

        // ProTasksRepository reports a task's edit as an activity of no user.
        await Monitoring(s => s.EditTask(-1, $"Задача {suffix}"));
        // A filter by the task name alone, with no user, finds the single entry, and its action
        // name is the one EditTask records.
        filter = new UserActivityFilter { FindText = $"Задача {suffix}" };
        Assert.Equal("Изменение задачи", Assert.Single(await Monitoring(s => s.GetUserActions(filter))).ActionName);

        // A random negative id keeps this document's activities apart from those of earlier runs,
        // so exactly one is read back.
        var docId = Random.Shared.Next(int.MinValue, -1);
        await Monitoring(s => s.AddDocAction(new DocActivity { DocId = docId, ActionType = 1, UserUid = user.Uid, DateAdd = DateTime.Now }));
        var onDoc = Assert.Single(await Monitoring(s => s.GetDocActions(docId)));
        // Only the action type and the user's Uid were written; the user's display name and the
        // activity name are filled in on reading.
        Assert.Equal((user.Displaytxt, "Публикация документа"), (onDoc.UserName, onDoc.Name));
    }

    [Fact]
    public async Task A_client_log_is_published_to_the_exchange_by_the_kind_of_client()
    {
        // The program's own logging declares the exchange of its settings when it starts.
        var config = _factory.Services.GetRequiredService<IOptions<RabbitMqLogConfig>>().Value;
        // A separate connection to the local broker lets the test read what the service publishes.
        using var connection = new ConnectionFactory { HostName = "localhost" }.CreateConnection();
        using var channel = connection.CreateModel();
        // Send publishes one level 4 log entry for a fixed user and address; only the user agent
        // differs between the two calls, and the test shows that it decides the routing key.
        async Task<bool> Send(string message, string userAgent) => await _factory.InScope<MonitoringService, bool>(s =>
            s.AddClientLog(new LogMessage { LogLevel = 4, Message = message }, "some.user", "10.0.0.1", userAgent));

        // QueueDeclare without arguments creates a server-named, exclusive, auto-deleted queue, so
        // each run listens on its own queues, which disappear with the connection.
        var client = channel.QueueDeclare().QueueName;
        var desktop = channel.QueueDeclare().QueueName;
        // The queues are bound before the sends, because the exchange routes only to queues that
        // are already bound when a message arrives.
        channel.QueueBind(client, config.ExchangeName, config.ClientRoutingKey);
        channel.QueueBind(desktop, config.ExchangeName, config.DesktopRoutingKey);

        Assert.True(await Send("web failed", "Mozilla/5.0"));
        Assert.True(await Send("desktop failed", "SphereWPF/2.1"));
        // BasicGet does not wait for a message, so the test pauses to give the broker time to
        // route both logs.
        await Task.Delay(500);

        // BasicGet with autoAck true takes one message off the queue; its body is the log as JSON
        // with camel-case property names.
        var log = JsonDocument.Parse(channel.BasicGet(client, true).Body).RootElement;
        Assert.Equal(("web failed", "some.user", "10.0.0.1", 4),
            (log.GetProperty("message").GetString(), log.GetProperty("userName").GetString(),
                log.GetProperty("userIp").GetString(), log.GetProperty("logLevel").GetInt32()));
        // A second get on the client queue returns null, which shows that the desktop log went by
        // the other key and no entry was routed twice.
        Assert.Null(channel.BasicGet(client, true));
        Assert.Equal("desktop failed", JsonDocument.Parse(channel.BasicGet(desktop, true).Body).RootElement.GetProperty("message").GetString());
    }

    [Fact]
    public async Task Calls_without_their_data_are_refused()
    {
        Assert.Null(await Monitoring(s => s.GetChangesForObject(Guid.Empty)));
        Assert.Null(await Monitoring(s => s.AddChangeForObject(null)));
        Assert.Null(await Monitoring(s => s.GetUserActions(null)));
        // A null log with no user, address or agent is refused with false and nothing is
        // published.
        Assert.False(await Monitoring(s => s.AddClientLog(null, null, null, null)));
    }
}
