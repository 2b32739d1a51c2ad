/*
 * Reads, adds, updates and deletes note rows through a scoped EF Core context. Every method logs
 * any exception and returns null or false instead of rethrowing. Callers must treat null as
 * failure, because a read that finds nothing returns an empty array.
 */
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Notes.Repository;

/// <summary>
/// Репозиторий для заметок
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class NotesRepository
{
    /// <summary>
    /// Контекст БД
    /// </summary>
    private readonly sphereContext _sphereContext;

    /// <summary>
    /// Логгер
    /// </summary>
    private readonly ILogger<NotesRepository> _logger;

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="context">Контекст БД</param>
    /// <param name="logger">Логгер</param>
    public NotesRepository(sphereContext context, ILogger<NotesRepository> logger)
    {
        _sphereContext = context;
        _logger = logger;
    }
    
    /// <summary>
    /// Получить заметки
    /// </summary>
    /// <param name="userUid">Uid пользователя</param>
    /// <param name="objUid">uid объекта</param>
    public async Task<IEnumerable<AppNote>?> GetNotes(Guid userUid, Guid objUid, CancellationToken ct)
    {
        try
        {
            // Both author and parent must match, so another user's notes on the same object are
            // excluded; AsNoTracking keeps the loaded rows out of the shared context.
            var list = await _sphereContext.AppNote.AsNoTracking().Where(x => x.AuthorUid == userUid && x.ParentUid == objUid).ToArrayAsync(ct);
            return list;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения списка заметок пользователя {userUid} для объекта {objUid}");
            return null;
        }
    }

    /// <summary>
    /// Добавить заметку
    /// </summary>
    /// <param name="note">Данные об заметке</param>
    public async Task<AppNote?> AddNote(AppNote note, CancellationToken ct)
    {
        try
        {
            // Сбрасываем ключ, который мог вернуться от клиента
            note.Id = 0;
            // With the key reset to zero, EF treats the note as new and, for a store-generated
            // key, writes the new id back into note before it is returned.
            _sphereContext.AppNote.Add(note);
            await _sphereContext.SaveChangesAsync(ct);
            return note;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка добавления заметки");
            return null;
        }
    }

    /// <summary>
    /// Обновление заметки
    /// </summary>
    /// <param name="note">Данные об заметке</param>
    public async Task<AppNote?> UpdateNote(AppNote note, CancellationToken ct)
    {
        // An id of zero or below cannot name a saved row, so the call is refused before touching
        // the context.
        if (note.Id <= 0)
            return null;
        
        try
        {
            _sphereContext.AppNote.Attach(note);
            // Attach marks the entity unchanged, so only NoteTxt goes into the UPDATE; if no row
            // has this id, EF throws on save, which yields null.
            _sphereContext.Entry(note).Property(x => x.NoteTxt).IsModified = true;
            await _sphereContext.SaveChangesAsync(ct);
            // Detaching lets a later call in the same scope attach another instance with this id
            // without a tracking conflict.
            _sphereContext.Entry(note).State = EntityState.Detached;
            return note;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Ошибка обновления заметки");
            return null;
        }
    }

    /// <summary>
    /// Удаление заметки
    /// </summary>
    /// <param name="noteId">ID заметки</param>
    public async Task<bool> DeleteNote(int noteId, CancellationToken ct)
    {
        try
        {
            // A missing id matches no rows, so nothing is removed and the method still returns
            // true.
            _sphereContext.AppNote.RemoveRange(_sphereContext.AppNote.Where(x => x.Id == noteId));
            await _sphereContext.SaveChangesAsync(ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка удаления заметки {noteId}");
            return false;
        }
    }
}
