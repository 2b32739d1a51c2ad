/*
 * Reads, adds and edits chat messages attached to an object by ParentUid through sphereContext.
 * Every message returned goes through FillAuthorNames, which gives UsersService the AuthorUid of
 * each message and a setter for AuthorName. All three public methods catch exceptions, log them
 * and return null. An update of an unknown message also returns null, logged at information level.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Chat;

/// <summary>
/// Сообщения чата объекта (ParentUid). Имя автора заполняется после загрузки по SecUser.Displaytxt.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class ChatService
{
    private readonly sphereContext _sphereContext;
    private readonly UsersService _usersService;
    private readonly ILogger<ChatService> _logger;

    public ChatService(sphereContext sphereContext, UsersService usersService, ILogger<ChatService> logger)
    {
        _sphereContext = sphereContext;
        _usersService = usersService;
        _logger = logger;
    }

    /// <summary>
    /// Сообщения объекта в порядке отправки
    /// </summary>
    public async Task<IEnumerable<ChatMessage>> GetChatMessages(Guid parentUid)
    {
        try
        {
            // AsNoTracking because these rows are only read. Ordering by PostDate, then Id, keeps
            // messages with equal timestamps in insertion order.
            var messages = await _sphereContext.ChatMessage.AsNoTracking()
                .Where(x => x.ParentUid == parentUid)
                .OrderBy(x => x.PostDate).ThenBy(x => x.Id)
                .ToArrayAsync();
            return await FillAuthorNames(messages);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения сообщений чата {parentUid}");
            return null;
        }
    }

    /// <summary>
    /// Добавить сообщение; дата отправки - текущая, если не указана
    /// </summary>
    public async Task<ChatMessage> AddChatMessage(ChatMessage message)
    {
        try
        {
            // ??= keeps a date the caller supplied and only fills in a missing one.
            message.PostDate ??= DateTimeOffset.Now;
            _sphereContext.ChatMessage.Add(message);
            await _sphereContext.SaveChangesAsync();
            // Single fits because exactly one message is passed in.
            return (await FillAuthorNames(new[] { message })).Single();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления сообщения чата");
            return null;
        }
    }

    /// <summary>
    /// Изменить текст (и признак удаления) сообщения; дата изменения - текущая
    /// </summary>
    public async Task<ChatMessage> UpdateChatMessage(ChatMessage message)
    {
        try
        {
            // Loaded tracked so that the assignments below are saved.
            var stored = await _sphereContext.ChatMessage.FirstOrDefaultAsync(x => x.Id == message.Id);
            if (stored == null)
            {
                _logger.LogInformation($"Ошибка изменения сообщения чата {message.Id}. Сообщение не найдено");
                return null;
            }

            // Only the text and the deletion flag are copied; the author, ParentUid and PostDate
            // keep their stored values.
            stored.MessageText = message.MessageText;
            stored.IsDeleted = message.IsDeleted;
            stored.EditDate = DateTimeOffset.Now;
            await _sphereContext.SaveChangesAsync();
            return (await FillAuthorNames(new[] { stored })).Single();
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка изменения сообщения чата {message.Id}");
            return null;
        }
    }

    private async Task<IEnumerable<ChatMessage>> FillAuthorNames(ChatMessage[] messages) =>
        await _usersService.FillAuthorNames(messages, x => x.AuthorUid, (x, name) => x.AuthorName = name);
}
