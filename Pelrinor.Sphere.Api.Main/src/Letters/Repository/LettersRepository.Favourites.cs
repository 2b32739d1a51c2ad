/*
 * Loads a user's favourite letters and the letter linked to an action, reading through the class's
 * database context and logging failures with its logger. The favourite queries take the user's
 * favourite object Uids of type 1, keep the letter rows whose Uid is among them and whose version
 * is the actual one, mark each as favourite and pass them to FillLetterData. The overload with
 * LazyLoadArgs also applies those arguments before loading. The action lookups resolve an action
 * Uid to its Id, then join the action's document version to a letter. Every public method returns
 * null when an exception occurs.
 */
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Pelrinor.Sphere.Api.LazyLoad;

namespace Pelrinor.Sphere.Api.Main.Services.Letters.Repository
{
    /// <summary>
    ///     Репозиторий писем
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LettersRepository
    {
        /// <summary>
        /// Получение списка избранных писем для пользователя
        /// </summary>
        /// <param name="userUid">GUID пользователя</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Список писем</returns>
        public async Task<IEnumerable<DocLetterView?>?> GetFavouriteLettersAsync 
            (Guid userUid, CancellationToken ct = default)
        {
            try
            {
                // Not run here: the query is composed into the letter query below as a subquery,
                // so both run as one database command. The ObjUid check drops favourites with a
                // null object Uid.
                var uids = _sphereContext.Favourites.AsNoTracking()
                    .Where(x => x.UserUid == userUid 
                                && x.ObjType == 1 
                                && x.ObjUid != default(Guid?))
                    .Select(x => x.ObjUid);

                // VersId == ActualVersionId keeps only the current version row of each favourite
                // letter. AsNoTracking means changing IsFavorite later is never saved back.
                var data = await _sphereContext.DocLetterView.AsNoTracking()
                    .Where(x => uids.Contains(x.Uid) 
                                && x.VersId == x.ActualVersionId)
                    .ToArrayAsync(ct);

                // Every loaded row came from the favourites subquery, so each is flagged as
                // favourite. An empty array is left as it is.
                data
                    .AsParallel()
                    .ForAll(x => { x.IsFavorite = true; });

                return await FillLetterData(data, ct); 
            }
            catch (Exception e)
            {
                // Any exception is caught, including cancellation through ct, and the caller gets
                // null instead of an exception.
                _logger.LogError(e, $"Ошибка получения списка избранных писем для пользователя {userUid}");
                return null;
            }
        }

          /// <summary>
        /// Получение списка избранных писем для пользователя
        /// </summary>
        /// <param name="userUid">GUID пользователя</param>
        /// <param name="args">Параметры сортировки и фильтрации</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Список писем</returns>
        public async Task<IEnumerable<DocLetterView?>?> GetFavouriteLettersAsync 
        (Guid userUid, LazyLoadArgs args, CancellationToken ct = default)
        {
            try
            {
                var uids = _sphereContext.Favourites.AsNoTracking()
                    .Where(x => x.UserUid == userUid 
                                && x.ObjType == 1 
                                && x.ObjUid != default(Guid?))
                    .Select(x => x.ObjUid);

                // HandleLazyArgs runs after the favourite and version filters and before
                // ToArrayAsync. So the sorting and filtering arguments apply in the query to the
                // user's current favourite letters only.
                var data = await _sphereContext.DocLetterView.AsNoTracking()
                    .Where(x => uids.Contains(x.Uid) 
                                && x.VersId == x.ActualVersionId)
                    .HandleLazyArgs(args)
                    .ToArrayAsync(ct);

                // As in the overload without arguments, each loaded row is a favourite.
                data
                    .AsParallel()
                    .ForAll(x => { x.IsFavorite = true; });

                return await FillLetterData(data, ct); 
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения списка избранных писем для пользователя {userUid}");
                return null;
            }
        }

        /// <summary>
        /// Получение переписки
        /// </summary>
        /// <param name="actionId">Id поручения</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Письмо переписки</returns>
        public async Task<DocLetterView?> GetLetterForCorrespondenceAsync 
            (int actionId, CancellationToken ct = default)
        {
            try
            {
                // The join matches the action's document version to the letter's version; actions
                // of type 21 lead to no letter, as by Uid. FirstOrDefaultAsync gives null if the
                // action or its letter is missing, and that null is passed to FillLetterData.
                var letter = await _sphereContext.DocDocumentVersionAction.AsNoTracking()
                    .Join(_sphereContext.DocLetterView.AsNoTracking(),
                        actions => actions.DocumentVersionId,
                        letters => letters.VersId,
                        (actions, letters) => new {actions, letters})
                    .Where(x => x.actions.Id == actionId && x.actions.TypeId != 21)
                    .Select(x => x.letters)
                    .FirstOrDefaultAsync(ct);

                return await FillLetterData(letter, ct);
            }
            catch (Exception e)
            {
                // Cancellation through ct is also caught here and becomes null.
                _logger.LogError(e, $"Ошибка получения письма для поручения {actionId}");
                return null;
            }
        }

        /// <summary>
        /// Получение письма для поручения по Uid поручения 
        /// </summary>
        /// <param name="actionUid">Uid поручения</param>
        /// <param name="ct">CancellationToken</param>
        /// <returns>Связанное с поручением письмо</returns>
        public async Task<DocLetterView?> GetLetterForActionAsync 
            (Guid actionUid, CancellationToken ct = default)
        {
            try
            {
                // The cast to int? makes a missing action yield null instead of 0.
                var actionId = await _sphereContext.DocDocumentVersionAction.AsNoTracking()
                        .Where(x => x.Uid == actionUid)
                        .Select(x => (int?)x.Id)
                        .FirstOrDefaultAsync(ct);
                
                // An unknown action Uid ends here, without running the join query.
                if(actionId == null)
                    return null;

                // GetLetterForCorrespondenceAsync has its own catch and returns null on failure.
                // So the catch below only sees errors from the Id lookup.
                var letter = await GetLetterForCorrespondenceAsync(actionId.Value, ct);
                return letter;
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Ошибка получения письма для поручения {actionUid}");
                return null;
            }
        }
    }
}
