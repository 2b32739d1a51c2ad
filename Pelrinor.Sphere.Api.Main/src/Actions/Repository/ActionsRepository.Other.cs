/*
 * Returns unfinished task actions to the people who set them, and changes who set an action,
 * through a shared EF Core context. Returning one action closes the original row through an
 * attached key-only stub and, unless the initiator's user record is inactive, inserts a copy
 * assigned back to the initiator; both changes go out in one save. The bulk return collects a
 * responsible user's open action ids and returns them one by one, so each is saved separately.
 * Errors are logged and reported as false or null rather than thrown.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

/// <summary>Репозиторий сфераБАЙТ-Поручения. Часть для действий и прочего.</summary>
public partial class ActionsRepository
{
    /// <summary>Вернуть инициатору поручение (для поручений с состоянии "Не выполнено").</summary>
    public async Task<bool> ReturnToInitiatorNotDoneAction(
        int actionId,
        CancellationToken ct)
    {
        try
        {
            // The row is loaded untracked so the same object can later be reused as the inserted
            // copy; the IsDone filter makes an already-finished action return false.
            var action = await _sphereContext
                .DocDocumentVersionAction
                .AsNoTracking()
                .Where(x => x.Id == actionId
                    && x.IsDone == false)
                .FirstOrDefaultAsync(cancellationToken: ct);

            if (action == null)
                return false;

            var changedAction = new DocDocumentVersionAction
            {
                Id = action.Id
            };
            // Attaching a key-only stub and flagging just IsReady, IsDone and DateDone makes the
            // UPDATE touch only these columns, leaving the rest of the original row unchanged.
            _sphereContext.DocDocumentVersionAction.Attach(changedAction);
            changedAction.IsReady = true;
            _sphereContext.Entry(changedAction).Property(x => x.IsReady).IsModified = true;
            changedAction.IsDone = true;
            _sphereContext.Entry(changedAction).Property(x => x.IsDone).IsModified = true;
            changedAction.DateDone = DateTime.Now;
            _sphereContext.Entry(changedAction).Property(x => x.DateDone).IsModified = true;

            var isListenerExists = await _sphereContext
                .SecUser
                .Where(x => x.Uid == action.InitiatorUid
                    && x.IsActive == false)
                .AnyAsync(cancellationToken: ct);


            // When the initiator's user record is inactive, only the closing of the original is
            // saved and no copy is created, yet the call still reports success.
            if (isListenerExists)
            {
                await _sphereContext.SaveChangesAsync(cancellationToken: ct);
                return true;
            }

            // A missing responsible user gives an empty name, so the comment ends right after the
            // colon.
            var responsibleName = await _sphereContext
                .SecUser
                .AsNoTracking()
                .Where(x => x.Uid == action.ResponsibleUid)
                .Select(x => x.Displaytxt)
                .FirstOrDefaultAsync(cancellationToken: ct)
                                  ?? "";

            // The loaded row was read with AsNoTracking, so it can be reused as the new row
            // without clashing with the attached stub that has the same key. Setting Id to 0 makes
            // Add insert a new row instead of updating, and a cleared Uid gets a new one from the
            // database. The stub update and this insert go out in one SaveChanges.
            var newInitiatorAction = action;
            newInitiatorAction.Id = 0;
            newInitiatorAction.Uid = null;
            newInitiatorAction.IsDone = false;
            newInitiatorAction.DateDone = null;
            newInitiatorAction.DateSaved = DateTime.Now;
            newInitiatorAction.IsRead = false;
            newInitiatorAction.DateRead = null;
            newInitiatorAction.DateBegin = DateTime.Now;
            newInitiatorAction.Comment = $"Сферабайт: Поручение не выполнено. Возвращено от Ответственного: {responsibleName}";
            newInitiatorAction.DateEnd = null;
            newInitiatorAction.TrackTypeId = 1;
            newInitiatorAction.AcceptorUid = null;
            newInitiatorAction.IsReady = false;
            newInitiatorAction.DateReady = null;

            // This swap is what routes the copy back; InitiatorUid is kept, so the initiator
            // becomes both initiator and responsible.
            newInitiatorAction.ResponsibleUid = newInitiatorAction.InitiatorUid;

            _sphereContext.DocDocumentVersionAction.Add(newInitiatorAction);

            await _sphereContext.SaveChangesAsync(cancellationToken: ct);

            return true;
        }
        catch (Exception e)
        {
            // Any error, including cancellation, gives false, the same result as a missing or
            // finished action.
            _logger.LogError(e, $"Ошибка возврата инициатору поручения {actionId}");
            return false;
        }
    }

    /// <summary>Возвращает инициатору поручения, которые ждали выполнения.</summary>
    public async Task<int?> ReturnAllActionsNotDoneToInitiators(
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            // Actions without an initiator are skipped, since there is no one to return them to.
            var notDoneActionIds = await _sphereContext
                .DocDocumentVersionAction
                .AsNoTracking()
                .Where(x => x.ResponsibleUid == userUid
                    && x.IsDone == false
                    && x.InitiatorUid != null)
                .Select(x => x.Id)
                .ToArrayAsync(cancellationToken: ct);

            var returnedCount = 0;

            foreach (var actionId in notDoneActionIds)
            {
                // Cancellation stops the loop and returns the count so far, while actions already
                // handled stay saved. For example, ids 5, 7 and 9 where 7 fails give 2.
                if (ct.IsCancellationRequested)
                    break;

                if (await ReturnToInitiatorNotDoneAction(actionId, ct))
                    returnedCount++;
            }

            return returnedCount;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка при возвращении постановщикам поручений пользователя {userUid}");
            return null;
        }
    }

    /// <summary>Изменить постановщика поручения.</summary>
    public async Task<bool> ChangeActionInitiator(
        int actionId,
        Guid userUid,
        CancellationToken ct)
    {
        try
        {
            // Projecting to a new entity holding only Id checks that the action exists without
            // loading the row, and the result serves directly as the stub to attach.
            var action = await _sphereContext
                .DocDocumentVersionAction
                .AsNoTracking()
                .Where(x => x.Id == actionId)
                .Select(x => new DocDocumentVersionAction { Id = x.Id })
                .FirstOrDefaultAsync(cancellationToken: ct);

            if (action == null)
                return false;

            _sphereContext.DocDocumentVersionAction.Attach(action);
            action.InitiatorUid = userUid;
            // Only InitiatorUid is flagged, so the update leaves all other columns untouched.
            _sphereContext.Entry(action).Property(x => x.InitiatorUid).IsModified = true;
            await _sphereContext.SaveChangesAsync(cancellationToken: ct);
            return true;
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка изменения постановщика ({userUid}) поручения {actionId}");
            return false;
        }
    }
}
