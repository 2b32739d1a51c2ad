/*
 * Reads rows from LpPmoListView without change tracking: either all lists of one author, passed
 * through LazyLoadAsync, or a single list by id. Both methods log any exception and return null
 * instead of throwing.
 */
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Data.Extensions;
using Microsoft.EntityFrameworkCore;


namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    public partial class LpPmoRepository
    {
        /// <summary>
        /// Получает списки пользователя
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<LpPmoListView>?> GetListsAsync(Guid userUid, 
            LazyLoadArgs args, CancellationToken ct)
        {
            try
            {
                // Only lists whose AuthorUid equals userUid are handed to LazyLoadAsync together
                // with the caller's args.
                return await _sphereContext.LpPmoListView
                                    .Where(x => x.AuthorUid == userUid)
                                    .AsNoTracking()
                                    .LazyLoadAsync(args, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списков");
                // Callers get null rather than an exception and must check for it before using the
                // result.
                return null;
            }
        }

        /// <summary>
        /// Получает список по id
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<LpPmoListView?> GetList(int listId, CancellationToken ct)
        {
            try
            {
                // FirstOrDefaultAsync also yields null when no row has this id, so a null result
                // can mean either a missing list or a logged failure.
                return await _sphereContext.LpPmoListView
                            .AsNoTracking()
                            .FirstOrDefaultAsync(x => x.Id == listId, ct);
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Ошибка получения списка");
                return null;
            }
        }

    }
}
