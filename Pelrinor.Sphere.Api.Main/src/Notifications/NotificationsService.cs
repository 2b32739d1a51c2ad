using System.Text.Json;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Notifications;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Notifications;

/// <summary>
/// Типы уведомлений (MsgTypeId настроек уведомлений и TypeId сообщения)
/// </summary>
public enum NotificationType
{
    Action = 1,
    Offer = 2,
    Process = 3,
    BoardTask = 4
}

/// <summary>
/// Notifications to users. Each one is stored as a MsgMessage row for its receiver, unless the
/// receiver's notification settings (MsgNotificationSettings, a JSON list of options by message
/// type) or the type's default (MsgNotificationOption.AppDefault) turn the app channel off. Failures
/// are logged and give false; they never reach the caller.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class NotificationsService
{
    private const int StoreDays = 30;

    private readonly sphereContext _sphereContext;
    private readonly ILogger<NotificationsService> _logger;

    public NotificationsService(sphereContext sphereContext, ILogger<NotificationsService> logger)
    {
        _sphereContext = sphereContext;
        _logger = logger;
    }

    /// <summary>
    /// Новое поручение по документу: уведомляет ответственного
    /// </summary>
    public Task<bool> ActionAddNotification(Guid initiatorUid, Guid responsibleUid, DocVersionActionView action,
        string docName, int? typeId, int? subtypeId, int? priority)
    {
        return Send(initiatorUid, responsibleUid, NotificationType.Action, "Новое поручение",
            ActionBody(action?.Name, docName, typeId, priority), action?.Uid, typeId ?? 0, CancellationToken.None);
    }

    /// <summary>
    /// Изменение поручения по документу: уведомляет ответственного
    /// </summary>
    public Task<bool> ActionUpdateNotification(Guid initiatorUid, Guid responsibleUid, DocVersionActionView action,
        string docName, int? typeId, int? subtypeId, int? priority)
    {
        return Send(initiatorUid, responsibleUid, NotificationType.Action, "Поручение изменено",
            ActionBody(action?.Name, docName, typeId, priority), action?.Uid, typeId ?? 0, CancellationToken.None);
    }

    /// <summary>
    /// Снятие документа с публикации: уведомляет ответственного по поручению
    /// </summary>
    public Task<bool> UnPublishLetterNotification(Guid initiatorUid, Guid responsibleUid, Guid actionUid,
        string actionName, string docName, int? typeId, int? subtypeId, CancellationToken ct)
    {
        return Send(initiatorUid, responsibleUid, NotificationType.Action, "Документ снят с публикации",
            ActionBody(actionName, docName, typeId, null), actionUid, typeId ?? 0, ct);
    }

    /// <summary>
    /// Публикация оферты: уведомляет ответственного
    /// </summary>
    public Task<bool> PublishOfferNotification(Guid initiatorUid, Guid responsibleUid, Guid contractUid,
        string subject, string contractNumber, DateTime? contractDate)
    {
        var body = $"Опубликована оферта «{subject}»";
        if (!string.IsNullOrWhiteSpace(contractNumber))
            body += $", договор № {contractNumber}";
        if (contractDate.HasValue)
            body += $" от {contractDate.Value:dd.MM.yyyy}";

        return Send(initiatorUid, responsibleUid, NotificationType.Offer, "Новая оферта", body,
            contractUid, (int)DocumentTypeEnum.Contract, CancellationToken.None);
    }

    /// <summary>
    /// Шаг согласования дошёл до ответственного
    /// </summary>
    public Task<bool> AddProcessNotification(RatProcStepView step, string processName, CancellationToken ct)
    {
        return Send(step.InitiatorUid ?? step.AuthorUid ?? Guid.Empty, step.ResponsibleUid ?? Guid.Empty,
            NotificationType.Process, "Согласование",
            $"Процесс «{processName}»: шаг «{step.Name}» ожидает вашего решения" +
            (step.DateEnd.HasValue ? $" до {step.DateEnd.Value:dd.MM.yyyy HH:mm}" : ""),
            step.ProcUid, 0, ct);
    }

    /// <summary>
    /// Замечание или комментарий к процессу согласования: уведомляет участника процесса
    /// </summary>
    public Task<bool> ProcessMessageNotification(Guid senderUid, Guid receiverUid, Guid? procUid, string subject,
        string body, CancellationToken ct)
    {
        return Send(senderUid, receiverUid, NotificationType.Process, subject, body, procUid, 0, ct);
    }

    /// <summary>
    /// Изменение задачи доски: уведомляет исполнителя; текст берётся из шаблона
    /// </summary>
    public Task<bool> SendNotificationWithTemplate(BoardTaskUpdateNotificationModel template, BoardTask task)
    {
        return Send(task.AuthorUid ?? Guid.Empty, task.ResponsibleUid ?? Guid.Empty, NotificationType.BoardTask,
            template.GetSubject(task), template.GetBody(task), task.Uid, (int)ObjectTypeEnum.Task,
            CancellationToken.None);
    }

    private static string ActionBody(string actionName, string docName, int? typeId, int? priority)
    {
        var body = $"Поручение «{actionName}» по документу «{docName}»";
        if (typeId.HasValue && Enum.IsDefined(typeof(DocumentTypeEnum), typeId.Value))
            body += $" ({((DocumentTypeEnum)typeId.Value).GetEnumDescription()})";
        if (priority.HasValue && Enum.IsDefined(typeof(PriorityEnum), priority.Value))
            body += $", приоритет: {((PriorityEnum)priority.Value).GetEnumDescription()}";
        return body;
    }

    private async Task<bool> Send(Guid senderUid, Guid receiverUid, NotificationType type, string subject,
        string body, Guid? objectUid, int objectTypeId, CancellationToken ct)
    {
        if (receiverUid == Guid.Empty)
            return false;

        MsgMessage message = null;
        try
        {
            if (!await AppEnabled(receiverUid, (int)type, ct))
                return true;

            message = new MsgMessage
            {
                SenderUid = senderUid,
                RecieverUid = receiverUid,
                TypeId = (int)type,
                Name = subject,
                MsgBody = body,
                DateSend = DateTime.Now,
                StoreDays = StoreDays,
                ObjectTypeId = objectTypeId,
                ObjectUid = objectUid
            };
            _sphereContext.MsgMessage.Add(message);
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception ex)
        {
            // The unsaved message must not ride along with the caller's next save.
            if (message != null)
                _sphereContext.Entry(message).State = EntityState.Detached;
            _logger.LogError(ex, $"Ошибка отправки уведомления пользователю {receiverUid}");
            return false;
        }
    }

    /// <summary>
    /// The receiver's own choice for the type wins; else the type's default; else the app channel is on.
    /// </summary>
    private async Task<bool> AppEnabled(Guid userUid, int msgTypeId, CancellationToken ct)
    {
        var settings = await _sphereContext.MsgNotificationSettings.AsNoTracking()
            .Where(x => x.UserUid == userUid)
            .Select(x => x.Settings)
            .FirstOrDefaultAsync(ct);

        var own = string.IsNullOrWhiteSpace(settings)
            ? null
            : JsonSerializer.Deserialize<List<NotificationOptionBase>>(settings, JsonSerializerOptions.Web)
                ?.FirstOrDefault(x => x.MsgTypeId == msgTypeId)?.App;
        if (own.HasValue)
            return own.Value;

        var byDefault = await _sphereContext.MsgNotificationOption.AsNoTracking()
            .Where(x => x.MsgTypeId == msgTypeId)
            .Select(x => x.AppDefault)
            .FirstOrDefaultAsync(ct);
        return byDefault ?? true;
    }
}
