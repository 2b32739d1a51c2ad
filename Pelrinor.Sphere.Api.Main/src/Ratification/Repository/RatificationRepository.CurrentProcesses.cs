using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Main.Services.Substitutions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Ratification.Repository
{
    /// <summary>
    /// Репозиторий согласования договоров
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class RatificationRepository
    {
        /// <summary>
        /// Получение процессов согласования ОТ
        /// </summary>
        /// <param name="userUid">ИД пользователя</param>
        /// <param name="procState">Комплексный статус процесса</param>
        /// <param name="ct"></param>
        /// <param name="searchLimit">Кол-во процессов</param>
        public async Task<IEnumerable<RatProcView>?> GetCurrentProcessesList(Guid userUid, CancellationToken ct, int procState = 0, int searchLimit = 0)
        {
            // Any failure, including cancellation through ct, is logged and yields null instead of
            // propagating, so callers must handle a null result.
            try
            {
                var subst = await _substitutionsService.GetForSubUsersList(userUid, substitutionType: SubstitutionTypes.Ratification, ct: ct);
                // procState is expanded into the list of ProcessStateEnum values it contains, for
                // the state filter below.
                var states = EnumExt.GetEnumList<ProcessStateEnum>(procState);

                // AsNoTracking is used because the rows are only read; the step filter is
                // translated to SQL, so steps need no Include.
                var query = _sphereContext.RatProcView.AsNoTracking()
                    .Include(s => s.RatProcessXtResponsiblelist)
                    .Where(ratProc => ratProc.AuthorUid != null &&
                                      subst.Contains(ratProc.AuthorUid.Value) && //процессы согласования, инициированные замещаемыми пользователями
                                      ratProc.StateId != null &&
                                      states.Contains(ratProc.StateId.Value) && //статус процесса входит в статусы из параметра метода
                                      ratProc.IsArchive == 0 && //процесс не в архиве
                                      !ratProc.RatProcessSteps.Where(x => x.Iscontinued != true && x.BlockTypeId != 2).All(s => s.StateId == 4 || s.StateId == 8)); // не все этапы, кроме прерванных, имеют статус "нет в исходящих документах" и "согласован"

                // Zero or a negative limit means no limit: all matching rows are returned, in no
                // guaranteed order.
                if (searchLimit <= 0)
                    return await query.ToArrayAsync(ct);

                // Ordering by DateAdd before Take makes a limit of 5 return the 5 newest processes
                // rather than an arbitrary 5.
                return await query
                    .OrderByDescending(r => r.DateAdd)
                    .Take(searchLimit)
                    .ToArrayAsync(ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Ошибка получения процессов согласования ОТ пользователя {userUid}");
                return null;
            }
        }
    }
}
