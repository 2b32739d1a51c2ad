using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Enums;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Contracts.Repository
{
    /// <summary>
    /// Репозиторий заключенных контрактов документооборота
    /// </summary>
    public partial class ContractsRepository
    {
        /// <summary>
        /// Получить суммарную стоимость договоров по коду окпд за период
        /// </summary>
        /// <param name="isApproved">В утвержденном состоянии (в перспективе - гос/нет)</param>
        /// <param name="okpdCode">код окпд до третьего знака включительно или наименование по поиску</param>
        /// <param name="dateBegin">Дата с которой необходимо учитывать контракты по окпд</param>
        /// <param name="dateEnd">Дата по которую необходимо учитывать контракты по окпд</param>
        /// <param name="ct">Инициатор отмены задачи</param>
        /// <returns></returns>
        public async Task<double?> GetPriceByOkpdAsync(bool isApproved, string okpdCode, DateTimeOffset? dateBegin, DateTimeOffset? dateEnd, CancellationToken ct)
        {
            try
            {
                // Only items whose contract is in the requested ready state, is not rejected, has
                // a classification code starting with okpdCode and has a report period count. The period is
                // compared by date part, so both ends are inclusive whole days; a null dateBegin
                // or dateEnd makes that comparison false and no rows match.
                var amount = await CreateContractsQuery()
                    .Where(x => x.docContract.IsReady == isApproved &&
                                x.docContract.StateId != (int) Статусы_договора_enum.Отклонен &&
                                x.nomenclature.OkpdCode.StartsWith(okpdCode) && 
                                x.docContract.ReportPeriod != null &&
                                x.docContract.ReportPeriod.Value.Date >= dateBegin &&
                                x.docContract.ReportPeriod != null &&
                                x.docContract.ReportPeriod.Value.Date <= dateEnd)
                    .SumAsync(x => x.nomenclature.Amount, ct);
                // SumAsync over no matching rows yields zero, not null, so null here only signals
                // a failure.
                return amount;
            }
            catch (Exception e)
            {
                // Any failure, including cancellation through ct, is logged and reported as null
                // instead of being rethrown.
                _logger.LogError(e, $"Ошибка получения стоимости по ОКПД за период {okpdCode}");
                return null;
            }
        }

        /// <summary>
        /// Получить данные по оплатам учета расходов для договоров
        /// </summary>
        /// <param name="contractUid">УИД договора</param>
        /// <param name="ct">Тк действий</param>
        /// <returns></returns>
        public async Task<IEnumerable<OblProfit>> GetPayInfoForContract(Guid contractUid, CancellationToken ct)
        {
            try
            {
                // Records are read without change tracking; an unknown contract gives an empty
                // array.
                var obls = await _sphereContext.OblProfit.AsNoTracking().Where(x => x.ContractUid == contractUid)
                    .ToArrayAsync(ct);
                return obls;
            }
            catch (Exception e)
            {
                // On failure the caller gets null rather than an empty sequence, so callers must
                // check for null.
                _logger.LogError(e, $"Ошибка получения записей о фактах оплаты для договора {contractUid}");
                return null;
            }
        }
    }
}
