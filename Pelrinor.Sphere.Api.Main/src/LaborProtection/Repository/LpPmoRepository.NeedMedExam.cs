/*
 * Flags every LpPmo record whose next exam date falls within the coming 30 days. Each flag change
 * is recorded through AddChanges as an automatic update, and all of them are saved in one
 * SaveChangesAsync call. The records are loaded with tracking, so setting NeedMedExam in the loop
 * is what the final save writes.
 */
using Microsoft.AspNetCore.Connections;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion.Internal;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.Data.Extensions;
using System.Security.Policy;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;


namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository
{
    /// <summary>
    /// Репозиторий ПМО сотрудников
    /// </summary>
    [SphereService(ServiceLifetime.Scoped)]
    public partial class LpPmoRepository
    {
        /// <summary>
        /// Отмечает ПМО, у которых дата следующего осмотра наступает в ближайшие 30 дней, как требующие мед. осмотра
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        public async Task<int> SetNeedMedExamAsync(CancellationToken ct)
        {
            var today = DateOnly.FromDateTime(DateTime.Now);
            // Both comparisons below are strict: if today is day D, records dated D+1 through D+29
            // match, while D itself and D+30 do not. Both bounds use the server's local time.
            var thirtyDays = DateOnly.FromDateTime(DateTime.Now.AddDays(30));
            var needMedExam = await _sphereContext.LpPmo.Where(x => 
                                    x.NextPmoDate != null && 
                                    x.NextPmoDate > today && 
                                    x.NextPmoDate < thirtyDays)
                                    .ToArrayAsync(ct);
            foreach(var pmo in needMedExam)
            {
                // The previous value is kept so that the change entry shows the old and new state,
                // for example false to true.
                var value = pmo.NeedMedExam;
                pmo.NeedMedExam = true;
                await AddChanges(pmo.Id, 
                    new ChangesDetector.ChangedValue[]
                    {
                        new ChangesDetector.ChangedValue("Нужен мед. осмотр", value, pmo.NeedMedExam)
                    }, 
                    changeType: LpChangeType.Updated, 
                    changeProvider: LpChangeProviderTypes.AutomaticProcess);
            }
            // The flags set above are persisted by this call, which returns the number of state
            // entries written. A cancellation or failure here reaches the caller unhandled.
            return await _sphereContext.SaveChangesAsync(ct);
        }
    }
}
