/*
 * Reads non-archived ratification process rows, with their responsible lists, whose author is in
 * the user list the substitution service returns for this user and document approval, and whose
 * state is among those derived from procState. A positive searchLimit keeps only that many newest
 * rows by DateAdd. Errors are logged and give null.
 */
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository;

public partial class RatificationRepository
{
    public async Task<IEnumerable<RatProcView>?> GetMyRatificationAsync(Guid userUid, int procState, int searchLimit, CancellationToken ct)
    {
        try
        {
            var subst = await _substitutionsService.GetForSubUsersList(userUid, SubstitutionTypes.ApproveDocuments, ct);
            var procStates = EnumExt.GetEnumList<ProcessStateEnum>(procState);

            var i = _sphereContext.RatProcView
                        .AsNoTracking()
                        .Include(s => s.RatProcessXtResponsiblelist)
                        .Where(r => r.StateId != null
                                    && procStates.Contains((int)r.StateId)
                                    && r.AuthorUid != null
                                    && subst.Contains((Guid)r.AuthorUid)
                                    && r.IsArchive == 0);


            // A searchLimit of zero or less means no limit and no ordering.
            var res = searchLimit > 0
                ? await i.OrderByDescending(r => r.DateAdd).Take(searchLimit).ToArrayAsync(ct)
                : await i.ToArrayAsync(ct);
            return res;
        }
        catch (Exception err)
        {
            _logger.LogError(err, $"Ошибка получения процессов согласования ОТ пользователя {userUid}");
            // A null result means failure, not an empty match.
            return null;
        }
    }
}
