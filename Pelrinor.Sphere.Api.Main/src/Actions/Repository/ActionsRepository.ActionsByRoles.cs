/*
 * Replaces a document version's actions that are assigned to a role with copies for each user in
 * that role, so each user gets their own action. The method reads the version's actions, asks the
 * roles service which roles accept messages, and finds the actions whose responsible is one of
 * those roles. For each such action it asks the users service for the role's users and queues one
 * copy per user. It then queues the role action for deletion, and one save writes all the changes
 * together.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.Main.Services.Users;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Actions.Repository;

/// <summary>
/// Репозиторий данных с действиями над документами.
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public partial class ActionsRepository
{
    /// <summary>
    /// Создать поручению для роли для версии документа.
    /// </summary>
    /// <param name="docVersionId">Идентификатор версии.</param>
    /// <param name="ct"><see cref="CancellationToken"/> Токен отмены асинхронной операции.</param>
    /// <returns>Признак успеха.</returns>
    public async Task<bool> CreateActionsByRolesForDocVersion(int docVersionId, CancellationToken ct)
    {
        try
        {
            // Получаем все поручения из текущей версии
            DocDocumentVersionAction[]? lastActions = await _sphereContext.DocDocumentVersionAction
                .AsNoTracking()
                .Where(x => x.DocumentVersionId == docVersionId)
                .ToArrayAsync(ct);

            // Получаем ответственные роли для получения входящих сообщений.
            var responsibleRolesUidsForAccepting = (await _rolesService.GetAcceptMsgRoles(ct))?
                .Select(x => (Guid?)x.Uid);

            // A null role list counts as a failure, not as "nothing to do".
            if (responsibleRolesUidsForAccepting == null)
            {
                return false;
            }
            
            //Получить пересечение ответственных в уже созданных поручениях и ответственных
            var responsibleRolesUids = 
                responsibleRolesUidsForAccepting
                    .Intersect(lastActions.Select(x => x.ResponsibleUid));

            // Если нет пересечений, значит все нужные поручения созданы.
            if (!responsibleRolesUidsForAccepting.Any() || !responsibleRolesUids.Any())
            {
                return true;
            }

            // For example, an action for role R whose users are U1 and U2 becomes two actions for
            // U1 and U2, and the R action is removed.
            foreach (var actionsWithDuplicatedRoles in 
                lastActions.Where(x => responsibleRolesUids.Contains(x.ResponsibleUid)))
            {
                // A null role UID is looked up as Guid.Empty.
                var usersForRole = await _usersService
                     .GetUsersForRole(actionsWithDuplicatedRoles.ResponsibleUid ?? Guid.Empty, ct);

                if (usersForRole != null && usersForRole.Any())
                {
                    foreach (var user in usersForRole)
                    {
                        // Every field except the responsible is copied from the role action,
                        // including ParentActionId, so each copy keeps the same parent.
                        var actionForUser = new DocDocumentVersionAction()
                        {
                            DocumentVersionId = docVersionId,
                            ResponsibleUid = user.Uid,
                            TypeId = actionsWithDuplicatedRoles.TypeId,
                            IsRead = actionsWithDuplicatedRoles.IsRead,
                            IsDone = actionsWithDuplicatedRoles.IsDone,
                            DateRead = actionsWithDuplicatedRoles.DateRead,
                            DateDone = actionsWithDuplicatedRoles.DateDone,
                            DateSaved = actionsWithDuplicatedRoles.DateSaved,
                            InitiatorUid = actionsWithDuplicatedRoles.InitiatorUid,
                            AuthorUid = actionsWithDuplicatedRoles.AuthorUid,
                            DateBegin = actionsWithDuplicatedRoles.DateBegin,
                            Comment = actionsWithDuplicatedRoles.Comment,
                            DateEnd = actionsWithDuplicatedRoles.DateEnd,
                            TrackTypeId = actionsWithDuplicatedRoles.TrackTypeId,
                            AcceptorUid = actionsWithDuplicatedRoles.AcceptorUid,
                            IsReady = actionsWithDuplicatedRoles.IsReady,
                            CommentReady = actionsWithDuplicatedRoles.CommentReady,
                            DateReady = actionsWithDuplicatedRoles.DateReady,
                            ParentActionId = actionsWithDuplicatedRoles.ParentActionId,
                            DocVersionUid = actionsWithDuplicatedRoles.DocVersionUid,
                            ParentActionUid = actionsWithDuplicatedRoles.ParentActionUid
                        };
                        
                        _sphereContext.DocDocumentVersionAction.Add(actionForUser);
                    }
                }

                // The role action is removed even when the role has no users. Remove starts
                // tracking this untracked row in the Deleted state.
                _sphereContext.DocDocumentVersionAction.Remove(actionsWithDuplicatedRoles);
            }
            
            // This single save writes the new user actions and the removed role actions together.
            await _sphereContext.SaveChangesAsync(ct);

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including a cancellation, is logged with the version id and turned
            // into false.
            _logger.LogError(ex, $"Ошибка создания поручений для ролей в версии документа {docVersionId}");
            return false;
        }
    }
}
