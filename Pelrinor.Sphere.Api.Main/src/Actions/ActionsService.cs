using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Actions.Repository;
using Pelrinor.Sphere.Api.RabbitMq;

using Microsoft.Extensions.DependencyInjection;

namespace Pelrinor.Sphere.Api.Main.Services.Actions
{
    /// <summary>
    /// Registered as scoped, so each request scope gets its own instance and its own repository;
    /// holding it in a singleton would keep one repository alive across requests.
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public class ActionsService
    {
        private readonly ActionsRepository _repository;
        private readonly ILogger<ActionsService> _logger;
        public ActionsService(ActionsRepository repository, ILogger<ActionsService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Получение списка поручений для указанного документа
        /// </summary>
        /// <param name="docVersId">ID документа</param>
        public async Task<IEnumerable<DocVersionActionView>> GetActions(int docVersId, CancellationToken ct = default) =>
            await _repository.GetByDocVerId(docVersId, ct);

        /// <summary>
        /// Получить поручение для указанного ID
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        public async Task<DocVersionActionView> GetAction(int actionId, CancellationToken ct = default) =>
            await _repository.Get(actionId, ct);

        /// <summary>
        /// Получение списка поручений для лент поручений с пагинацией
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        /// <param name="userUid">Guid пользователя</param>
        /// <param name="isDone">признак закрытого поручения</param>
        /// <param name="isRead">признак прочитанного поручения</param>
        public async Task<IEnumerable<DocVersionActionView>> GetAllMyActionsLazy(LazyLoadArgs args, Guid userUid,
            bool? isDone, bool? isRead, CancellationToken ct = default)
        {
            // Guid.Empty stands for an unknown user, so the call is refused before it reaches
            // storage; callers get null rather than an empty list and must tell the two apart.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с поручениями от пользователя без указания Guid пользователя");
                // Null here means "input rejected", not "no instructions found"; an empty sequence
                // would only come from the repository.
                return null;
            }

            return await _repository.GetUserActionsAsync(userUid, isDone, isRead, args, ct);
        }

        /// <summary>
        /// Получить незавершенные поручения для пользователя
        /// </summary>
        public async Task<IEnumerable<DocVersionActionView>> GetNotDoneActionsForUser(Guid userUid, CancellationToken ct = default)
        {
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения незавершенных поручений для пользователя без указания Guid пользователя");
                return null;
            }

            return await _repository.GetNotDoneActionsForUser(userUid, ct);
        }

        /// <summary>
        /// Получение списка поручений согласно указанному фильтру
        /// </summary>
        /// <param name="filter">фильтр для выборки писем</param>
        /// <returns>список поручений</returns>
        public async Task<IEnumerable<DocVersionActionView>> GetActionsForFilter(DocActionFilter filter, CancellationToken ct = default)
        {
            // A missing filter is logged and turned into null instead of being passed on, so the
            // repository never receives a null filter from this method.
            if (filter is null)
            {
                _logger.LogInformation("Попытка получения поручений по фильтру без указания фильтра");
                return null;
            }

            return await _repository.GetActionsForFilter(filter, ct);
        }

        /// <summary>
        /// Получение списка поручений по аргументам пагинации
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        public async Task<IEnumerable<DocVersionActionView>> GetActionsLazy(LazyLoadArgs args, CancellationToken ct = default) =>
            args is null ? null : await _repository.GetActionsLazy(args, ct);

        /// <summary>
        /// Получение кол-ва поручений с учетом указанных аргументов пагинации
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        /// <returns>кол-во поручений</returns>
        public async Task<int?> GetActionsCount(LazyLoadArgs args, CancellationToken ct = default) =>
            await _repository.GetActionsCount(args, ct);

        /// <summary>
        /// Получить кол-во поручений пользователя
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        /// <param name="userUid">Guid пользователя</param>
        /// <param name="isDone">признак закрытого поручения</param>
        /// <param name="isRead">признак прочитанного поручения</param>
        public async Task<int?> GetMyActionsCountLazy(LazyLoadArgs args, Guid userUid, bool? isDone, bool? isRead, CancellationToken ct = default) =>
            await _repository.GetInProgressCount(isDone, isRead, userUid, ct, args);

        /// <summary>
        /// Добавление нового поручения
        /// </summary>
        /// <param name="action">поручение</param>
        /// <param name="notify">признак необходимости отправлять уведомления</param>
        /// <returns>Поручение с учетом добавления в БД</returns>
        public async Task<DocVersionActionView> AddAction(DocVersionActionView action, bool notify, CancellationToken ct = default)
        {
            // Returning the argument itself yields null, the same result as the other rejected
            // inputs.
            if (action is null)
            {
                _logger.LogInformation("Попытка добавления несуществующего поручения");
                return action;
            }

            return await _repository.AddActionAsync(action, ct, notify);
        }

        /// <summary>
        /// Обновление поручения
        /// </summary>
        /// <param name="action">поручение</param>
        /// <param name="notify">признак необходимости отправлять уведомления</param>
        /// <returns>Поручение с учетом обновления в БД</returns>
        public async Task<DocVersionActionView> UpdateAction(DocVersionActionView action, bool notify, CancellationToken ct = default)
        {
            if (action is null)
            {
                _logger.LogInformation("Попытка обновления несуществующего поручения");
                return null;
            }

            // The result is whatever the repository reports after the update; notify is passed
            // along and not used here.
            return await _repository.UpdateAction(action, notify, ct);
        }

        /// <summary>
        /// Копирование поручения (будет создано поручение для инициатора)
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="comment">комментарий</param>
        /// <param name="dateEnd">новый срок выполнения поручения</param>
        /// <param name="closeOld">признак необходимости закрыть старое поручение</param>
        /// <param name="notify">признак необходимости отправлять уведомления</param>
        public async Task<DocVersionActionView> CopyAction(int actionId, string comment, DateTime? dateEnd,
            bool closeOld, bool notify, CancellationToken ct = default) =>
            await _repository.CopyAction(actionId, closeOld, dateEnd, comment, notify, ct);

        /// <summary>
        /// Установка для поручения признака прочитанного поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="isRead">признак прочитанного поручения</param>
        /// <param name="authorUid">Uid пользователя, который устанавливает признак</param>
        public async Task<bool> SetRead(int actionId, bool isRead, Guid authorUid, CancellationToken ct = default)
        {
            // An empty author Guid returns false, the same value the repository may return for a
            // failed update, so false alone does not tell the caller why.
            if (authorUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка установки поручению {actionId} отметки о прочтении {isRead} неизвестным автором");
                return false;
            }

            return await _repository.SetRead(actionId, isRead, authorUid, ct);
        }

        /// <summary>
        /// Установка для поручения признака о закрытии поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="isDone">признак о закрытии поручения</param>
        /// <param name="authorUid">Guid автора изменения</param>
        public async Task<bool> SetDone(int actionId, bool isDone, Guid authorUid, CancellationToken ct = default)
        {
            // Same rule as SetRead: the change is refused and false is returned when the author is
            // unknown.
            if (authorUid == Guid.Empty)
            {
                _logger.LogInformation($"Попытка установки поручению {actionId} отметки о выполнении {isDone} неизвестным автором");
                return false;
            }

            return await _repository.SetDone(actionId, isDone, authorUid, ct);
        }

        /// <summary>
        /// Установка цветовой отметки для поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="color">Цвет</param>
        public async Task<DocVersionActionView> SetMarker(int actionId, string color, CancellationToken ct = default) =>
            await _repository.SetMarker(actionId, color, ct);

        /// <summary>
        /// Удаление поручения по указанному ID
        /// </summary>
        /// <param name="actionId">ID удаляемого поручения</param>
        public async Task<bool> DeleteAction(int actionId, CancellationToken ct = default) =>
            await _repository.DeleteActionAsync(actionId, ct);

        /// <summary>
        /// Удаление поручений по списку ID
        /// </summary>
        /// <param name="actionIds">список ID поручений</param>
        /// <returns>кол-во удаленных поручений</returns>
        public async Task<int?> DeleteActions(IEnumerable<int> actionIds, CancellationToken ct = default)
        {
            // Only a null list is refused; an empty list is passed on, and the repository decides
            // what count to return for it.
            if (actionIds is null)
            {
                _logger.LogInformation("Попытка удаления списка поручений без указания списка ID поручений");
                // Null marks the rejected call; a count of zero would come from the repository.
                return null;
            }

            return await _repository.DeleteActions(actionIds, ct);
        }
        
        /// <summary>
        /// Установка поручения в закрытое по указанному ID поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        public async Task<bool> SetDoneAction(int actionId, CancellationToken ct = default) =>
            await _repository.SetDoneAction(actionId, ct);

        /// <summary>
        /// Установка всех незакрытых поручений пользователя в закрытые
        /// </summary>
        /// <param name="userUid">Guid пользователя</param>
        public async Task<int?> SetDoneActionsForUser(Guid userUid, CancellationToken ct = default)
        {
            // Closing every open instruction for Guid.Empty is refused so that a missing user can
            // never reach a bulk update.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка закрытия поручений для пользователя без указания Guid пользователя");
                return null;
            }

            return await _repository.SetDoneActionsForUser(userUid, ct);
        }

        /// <summary>
        /// Перевод поручения к инициатору в случае неисполнения поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        public async Task<bool> ReturnToInitiatorNotDoneAction(int actionId, CancellationToken ct = default) =>
            await _repository.ReturnToInitiatorNotDoneAction(actionId, ct);

        /// <summary>
        /// Передача всех внутренних не выполненных поручений пользователя к его инициатору
        /// </summary>
        /// <param name="userUid">Guid пользователя</param>
        public async Task<int?> ReturnToInitiatorNotDoneActionsForUser(Guid userUid, CancellationToken ct = default)
        {
            // Same guard as for the other bulk operations: a missing user returns null and nothing
            // is reassigned.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка возвращения инициатору поручений пользователя без указания Guid пользователя");
                return null;
            }

            return await _repository.ReturnAllActionsNotDoneToInitiators(userUid, ct);
        }

        /// <summary>
        /// Перевод не закрытого поручения по указанному ID к пользователю
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="userUid">Guid пользователя, к которому перейдет поручения</param>
        public async Task<bool> TransferActionToUser(int actionId, Guid userUid, CancellationToken ct = default)
        {
            // The target user must be known; false is returned before the repository is reached.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка передачи не закрытого поручения пользователю без указания Guid пользователя");
                return false;
            }

            return await _repository.TransferActionToUser(actionId, userUid, ct);
        }

        /// <summary>
        /// Передача всех незакрытых поручений от пользователя к пользователю
        /// </summary>
        /// <param name="fromUser">Guid пользователя, от которого получаем не закрытые поручения</param>
        /// <param name="toUser">Guid пользователя, которому будут переданы поручения</param>
        public async Task<int?> TransferToUserNotDoneActionsForUser(Guid fromUser, Guid toUser, CancellationToken ct = default)
        {
            // Both sides of the transfer must be known; either one being Guid.Empty stops the
            // whole transfer and logs both values.
            if (fromUser == Guid.Empty || toUser == Guid.Empty)
            {
                _logger.LogInformation($"Попытка передачи не закрытого поручения от пользователя {fromUser} пользователю {toUser} без указания Guid пользователя");
                return null;
            }

            return await _repository.TransferToUserNotDoneActionsForUser(fromUser, toUser, ct);
        }

        /// <summary>
        /// Установка инициатора поручения
        /// </summary>
        /// <param name="actionId">ID поручения</param>
        /// <param name="userUid">Guid пользователя</param>
        public async Task<bool> SetActionInitiator(int actionId, Guid userUid, CancellationToken ct = default)
        {
            // An instruction is never given Guid.Empty as initiator by this method.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка установки инициатора поручения без указания Guid пользователя");
                return false;
            }

            return await _repository.SetActionInitiator(actionId, userUid, ct);
        }

        /// <summary>
        /// Создание поручений для указанной версии документа
        /// </summary>
        /// <param name="docVersionId">ID версии документа</param>
        public async Task<bool> CreateActionsForDocFromRoles(int docVersionId, CancellationToken ct = default) =>
            await _repository.CreateActionsByRolesForDocVersion(docVersionId, ct);
        
        /// <summary>
        /// При публикации документа происходит обновления согласованной версии документа и их поручений
        /// </summary>
        /// <param name="docVersionId">ID версии документа</param>
        /// <param name="date">дата публикации</param>
        public async Task<int?> PublishedDocumentUpdateActions(int docVersionId, DateTime date,
            CancellationToken ct = default) =>
            await _repository.UpdateDateBeginByVersionId(docVersionId, date, ct);

        /// <summary>
        /// При снятии с публикации документа происходит обновления согласованной версии документа и их поручений
        /// </summary>
        /// <param name="docVersId">ID версии документа</param>
        /// <param name="authorUid">Guid автора изменений</param>
        public async Task<int?> UnPublishedDocumentUpdateActions(int docVersId, Guid authorUid, CancellationToken ct = default) =>
            await _repository.UnPublishedDocumentUpdateActions(docVersId, authorUid, ct);

        /// <summary>
        /// Получение для указанного пользователя списка входящих писем с поручениями с пагинацией
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        /// <param name="userUid">Guid пользователя</param>
        public async Task<IEnumerable<DocVersionActionView>> GetLettersWithNotDoneActionsFromUserLazy(LazyLoadArgs args,
            Guid userUid, CancellationToken ct = default)
        {
            // The log text matches the one in GetAllMyActionsLazy, so the two refusals cannot be
            // told apart in the log.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения списка писем с поручениями от пользователя без указания Guid пользователя");
                return null;
            }

            return await _repository.GetForWorkspaceListAsync(userUid, args, ct);
        }

        /// <summary>
        /// Получение для указанного пользователя количества входящих писем с поручениями с учетом пагинации
        /// </summary>
        /// <param name="args">аргументы пагинации</param>
        /// <param name="userUid">Guid пользователя</param>
        public async Task<int?> GetLettersWithNotDoneActionsFromUserCountLazy(LazyLoadArgs args,
            Guid userUid, CancellationToken ct = default)
        {
            // Refuses an empty user the same way as the list method above, so the count and its
            // list reject the same input.
            if (userUid == Guid.Empty)
            {
                _logger.LogInformation("Попытка получения кол-ва писем с поручениями от пользователя без указания Guid пользователя");
                return null;
            }

            return await _repository.GetActionsCountAsync(userUid, args, ct);
        }
    }
}
