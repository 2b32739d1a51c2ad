/*
 * Stores and reads action records kept in the OneSAction table, with a separate write path for the
 * OneSActionLegacy table. New records come in through AddAction or AddActions, unchecked ones are
 * read by count, page or id, notes are added with AddComment, and CloseAction sets IsChecked to
 * mark one as handled. Read methods use AsNoTracking, while updating methods load tracked entities
 * so that SaveChangesAsync on the shared context writes the change. Every method catches every
 * exception, cancellation included, logs it and returns null, default or false instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Context;
using Pelrinor.Sphere.Api.Data.LaborProtection.OneS;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Data.Extensions;

namespace Pelrinor.Sphere.Api.Main.Services.OneS.Repository
{
    [SphereService(ServiceLifetime.Scoped)]
    public class OneSActionsRepository
    {
        /// <summary>
        /// One context instance serves all calls on this object, and the updating methods depend on
        /// its change tracking between the load and SaveChangesAsync.
        /// </summary>
        private readonly sphereContext _sphereContext;
        private readonly ILogger<OneSActionsService> _logger;

        public OneSActionsRepository(sphereContext sphereContext, ILogger<OneSActionsService> logger)
        {
            _sphereContext = sphereContext;
            _logger = logger;
        }

        /// <summary>
        /// Получить количество действий
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int?> GetActionsCount(CancellationToken ct)
        {
            try
            {
                // Only rows with IsChecked equal to false are counted, so closed actions never
                // appear in the total.
                var result = await _sphereContext
                    .OneSAction
                    .AsNoTracking()
                    .Where(x => x.IsChecked == false)
                    .CountAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения количества действий");
                // The default for int? is null, so a failed query returns null rather than 0 and
                // callers can tell a failure apart from an empty set.
                return default;
            }
        }

        /// <summary>
        /// Получить список действий
        /// </summary>
        /// <param name="args"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<OneSAction>> GetActionsLazy(LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // The unchecked filter is applied before LazyLoadAsync, so whatever args select
                // works only on rows that are not yet closed.
                var result = await _sphereContext
                    .OneSAction
                    .AsNoTracking()
                    .Where(x => x.IsChecked == false)
                    .LazyLoadAsync(args, ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка действий");
                // Null means the query failed, which is different from an empty sequence for no
                // matching rows.
                return null;
            }
        }

        /// <summary>
        /// Получить неразобранное действие
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<OneSAction> GetUnhandledAction(int actionId, CancellationToken ct)
        {
            try
            {
                // This returns null both when the id does not exist and when that action is
                // already checked. Because the entity is not tracked, changes a caller makes to it
                // are not saved by this context.
                var result = await _sphereContext
                    .OneSAction
                    .AsNoTracking()
                    .Where(x => 
                        x.Id == actionId && 
                        x.IsChecked == false)
                    .FirstOrDefaultAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения действия по ID");
                return null;
            }
        }

        /// <summary>
        /// Добавить запись о полученном от 1с действиии
        /// </summary>
        /// <param name="type"></param>
        /// <param name="oneSAction"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<OneSAction> AddAction(ActionObjTypes type, string oneSAction, CancellationToken ct)
        {
            try
            {
                // The enum is stored by its integer value, so renumbering ActionObjTypes members
                // changes the meaning of rows already saved.
                var action = new OneSAction
                {
                    Action = oneSAction,
                    ActionType = (int)type
                };
                _sphereContext.OneSAction.Add(action);
                await _sphereContext.SaveChangesAsync(ct);
                // The returned entity stays attached to the context after saving, unlike in
                // AddLegacyAction.
                return action;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления записи о действии {oneSAction}");
                return null;
            }
        }
        
        /// <summary>
        /// Добавить записи о полученных от 1с действиях
        /// </summary>
        /// <param name="type"></param>
        /// <param name="actionsJson"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<OneSAction>> AddActions(ActionObjTypes type, IEnumerable<string> actionsJson, CancellationToken ct)
        {
            try
            {
                // Building the list runs the Select once, so the instances passed to AddRange are
                // the same ones returned. A lazily evaluated Select would make new, unsaved
                // objects each time it was enumerated. An empty input inserts nothing and returns
                // an empty list, while a null input throws inside the try and ends in a null
                // result.
                var actions = new List<OneSAction>(actionsJson.Select(x => new OneSAction
                {
                    Action = x,
                    ActionType = (int)type
                }));
                
                _sphereContext.OneSAction.AddRange(actions);
                await _sphereContext.SaveChangesAsync(ct);
                return actions;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления записи о действиях");
                return null;
            }
        }
        
        /// <summary>
        /// Добавить запись о полученном от 1с действиии (устарело)
        /// </summary>
        /// <param name="action"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        [Obsolete("For 1C")]
        public async Task<OneSActionLegacy> AddLegacyAction(string action, CancellationToken ct)
        {
            try
            {
                var result = new OneSActionLegacy
                {
                    Action = action
                };
                _sphereContext.OneSActionLegacy.Add(result);
                await _sphereContext.SaveChangesAsync(ct);
                // Detaching after the save means later SaveChangesAsync calls on this context do
                // not track or write this object.
                _sphereContext.Entry(result).State = EntityState.Detached;
                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка добавления действия из 1С");
                return null;
            }
        }
        
        /// <summary>
        /// Закрыть действие
        /// </summary>
        /// <param name="actionId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<bool> CloseAction(int actionId, CancellationToken ct)
        {
            try
            {
                // The query is tracked on purpose, because without tracking the change to
                // IsChecked below would not be detected or saved.
                var action = await _sphereContext
                    .OneSAction
                    .Where(x => x.Id == actionId)
                    .FirstOrDefaultAsync(ct);

                // An unknown id skips the update, and an id that is already checked is set to true
                // again.
                if (action != null)
                {
                    action.IsChecked = true;
                    await _sphereContext.SaveChangesAsync(ct);
                }

                // True is returned whether or not a matching action existed, so false only means
                // an exception, such as a database error or cancellation.
                return true;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка закрытия действия {actionId}");
                return false;
            }
        }

        /// <summary>
        /// Получить дату добавления последней записи
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<DateTime?> GetDateAddLastEntry(CancellationToken ct)
        {
            try
            {
                // Rows with a null DateAdd are dropped so that they cannot be chosen as the
                // latest. Projecting to the nullable DateAdd makes FirstOrDefaultAsync return null
                // when no row qualifies.
                var result = await _sphereContext
                    .OneSAction
                    .AsNoTracking()
                    .Where(w => w.DateAdd != null)
                    .OrderByDescending(o => o.DateAdd)
                    .Select(x => x.DateAdd)
                    .FirstOrDefaultAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения даты добавления последней записи");
                // A failure also gives null here, so callers cannot tell an error apart from a
                // table with no dated rows.
                return default;
            }
        }

        /// <summary>
        /// Получить список действий
        /// </summary>
        /// <param name="isChecked">Признак обработанного действия</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<IEnumerable<OneSAction>> GetAllByChecked(bool isChecked, CancellationToken ct)
        {
            try
            {
                // The filter is an equality test on the flag, so one call returns either checked
                // or unchecked actions, never both, sorted by DateAdd with the newest first.
                var result = await _sphereContext
                    .OneSAction
                    .AsNoTracking()
                    .Where(w => w.IsChecked == isChecked)
                    .OrderByDescending(o => o.DateAdd)
                    .ToArrayAsync(ct);

                return result;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка действий. isChecked = {isChecked}");
                return null;
            }
        }

        /// <summary>
        /// Добавить комментарий к разбираемому действию
        /// </summary>
        /// <param name="id"></param>
        /// <param name="comment"></param>
        /// <param name="ct"></param>
        /// <returns>Добавленный комментарий</returns>
        public async Task<OneSAction> AddComment(int id, string comment, CancellationToken ct)
        {
            try
            {
                // The action is tracked so that the appended comment is written by
                // SaveChangesAsync. It is looked up by id alone, so checked actions can still get
                // comments.
                var action = await _sphereContext
                    .OneSAction
                    .FirstOrDefaultAsync(f => f.Id == id, ct);

                if (action == null)
                {
                    _logger.LogError($"Ошибка добавления комментария '{comment}' в действие id = {id}. Действие с таким id не найден");
                    return null;
                }

                // Comments build up as a separator-terminated log. A null Comment plus "a" gives
                // "a | ", and adding "b" then gives "a | b | ".
                action.Comment += $"{comment} | ";
                await _sphereContext.SaveChangesAsync(ct);
                return action;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка добавления комментария '{comment}' в действие id = {id}");
                return null;
            }
        }
    }
}
