/*
 * Builds a user's archive list: closed ratification processes whose author, or any of whose
 * responsible users, is in the uid list the substitution service returns for this user and the
 * ratification substitution type. The list is fetched first, then the filter and include are
 * composed into one query that the lazy-load extension runs for the requested part; any exception
 * is logged and null returned.
 */
using System.Linq;
using System.Linq.Expressions;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
    /// <summary>
    /// Получить список закрытых процессов согласования на которые создавал согласование пользователь
    /// или на то с который он назначился через замещения
    /// </summary>
    public async Task<IEnumerable<RatProcView>> GetArchive(Guid forUserUid, LazyLoadArgs args, CancellationToken ct = default)
    {
        try
        {
            // The list must be loaded before the query is built, because Contains over a local
            // collection is translated into an IN condition in SQL.
            var subst = await _substitutionsService.GetForSubUsersList(forUserUid, SubstitutionTypes.RatificationRes, ct);

            // Null author and responsible uids are excluded before .Value is read, and both
            // branches need IsArchive equal to 1.
            var dbQuery =
                _sphereContext.RatProcView
                    .AsNoTracking()
                    .Include(r => r.RatProcessXtResponsiblelist)
                    .Where(rat => ((
                                        rat.AuthorUid != null && subst.Contains(rat.AuthorUid.Value) //назначен через замещение
                                  )
                                  || (rat.RatProcessXtResponsiblelist.Any(r => //список ответвенных за согласование
                                      r.ResponsibleUid != null &&
                                      subst.Contains(r.ResponsibleUid.Value))) //назначен через замещение
                                 ) 
                                 && rat.IsArchive == 1);//только заверешенные

            // The query has not run before this call; LazyLoadAsync gets it unexecuted, with its
            // filter and include.
            return await dbQuery.LazyLoadAsync(args, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Ошибка получения части списка закрытых согласований пользователя {forUserUid}");
            return null;
        }
    }
}
