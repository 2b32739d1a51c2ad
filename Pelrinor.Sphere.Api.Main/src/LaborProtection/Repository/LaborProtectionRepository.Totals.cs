/*
 * Builds summary totals of workplace condition assessments from LpSoutView for the given org
 * branches, after applying the lazy-load filters. One filtered base query is reused for a run of
 * count queries and two grouped queries, each awaited in turn. The results are gathered into one
 * LpSoutTotals object, and any exception is logged and returned as null.
 */
#region

using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.Extensions;
using Pelrinor.Sphere.Api.Data.LaborProtection;
using Pelrinor.Sphere.Api.Data.Models;
using Pelrinor.Sphere.Api.LazyLoad;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

#endregion

namespace Pelrinor.Sphere.Api.Main.Services.LaborProtection.Repository;

public partial class LaborProtectionRepository
{
	public async Task<LpSoutTotals?> GetTotalsAsync(IEnumerable<int> orgBranches, LazyLoadArgs args, CancellationToken ct)
	{
		try
		{
			var res = new LpSoutTotals();
			// An empty branch list matches no rows, so every count is zero and both grouped arrays
			// are empty.
			var baseQuery = _sphereContext.LpSoutView.AsNoTracking()
				.Where(x => orgBranches.ToArray().Contains(x.OrgBranchId))
				.LazyFilter(args.Filters);

			// Rows without a user are vacant workplaces. The factor and benefit counts below use
			// only this query, so they count occupied rows and do not add the primary-employment
			// condition.
			var primaryEmploymentQuery = baseQuery.Where(s => s.UserId != null);

			// Workplaces counts every filtered row, occupied or vacant.
			res.Workplaces = await baseQuery.CountAsync(ct);
			res.UniqueEmloyees = await primaryEmploymentQuery.Where(x => x.UserEmploymentIsPrimary == true).CountAsync(ct);
			// Rows whose UserIsMale is null fail this test and are not counted as women.
			res.Women = await primaryEmploymentQuery.Where(x => x.UserEmploymentIsPrimary == true && x.UserIsMale == false).CountAsync(ct);
			// Declared workplaces are counted over the base query, so vacant rows with a
			// declaration date are included.
			res.DeclaredWorkplaces = await baseQuery.Where(x => x.DeclarationDate != null).CountAsync(ct);
			// The comparison with true makes a null flag count as absent. The queries run one
			// after another because a single DbContext does not allow concurrent operations.
			res.Chemical = await primaryEmploymentQuery.Where(x => x.HasChemical == true).CountAsync(ct);
			res.Biological = await primaryEmploymentQuery.Where(x => x.HasBiological == true).CountAsync(ct);
			res.Aerosol = await primaryEmploymentQuery.Where(x => x.HasAerosol == true).CountAsync(ct);
			res.Noise = await primaryEmploymentQuery.Where(x => x.HasNoise == true).CountAsync(ct);
			res.Infrosound = await primaryEmploymentQuery.Where(x => x.HasInfrosound == true).CountAsync(ct);
			res.Ultrasonic = await primaryEmploymentQuery.Where(x => x.HasUltrasonic == true).CountAsync(ct);
			res.CommonVibration = await primaryEmploymentQuery.Where(x => x.HasCommonVibration == true).CountAsync(ct);
			res.LocalVibration = await primaryEmploymentQuery.Where(x => x.HasLocalVibration == true).CountAsync(ct);
			res.NonIonizingRadiation = await primaryEmploymentQuery.Where(x => x.HasNonIonizingRadiation == true).CountAsync(ct);
			res.IonizingRadiation = await primaryEmploymentQuery.Where(x => x.HasIonizingRadiation == true).CountAsync(ct);
			res.Microclimate = await primaryEmploymentQuery.Where(x => x.HasMicroclimate == true).CountAsync(ct);
			res.LightEnvironment = await primaryEmploymentQuery.Where(x => x.HasLightEnvironment == true).CountAsync(ct);
			res.SeverityOfLabor = await primaryEmploymentQuery.Where(x => x.HasSeverityOfLabor == true).CountAsync(ct);
			res.IntensityOfLabor = await primaryEmploymentQuery.Where(x => x.HasIntensityOfLabor == true).CountAsync(ct);
			res.IncreasedWages = await primaryEmploymentQuery.Where(x => x.HasIncreasedWages == true).CountAsync(ct);
			res.ExtraVacation = await primaryEmploymentQuery.Where(x => x.HasExtraVacation == true).CountAsync(ct);
			res.ShortWorkDay = await primaryEmploymentQuery.Where(x => x.HasShortWorkDay == true).CountAsync(ct);
			res.Milk = await primaryEmploymentQuery.Where(x => x.HasMilk == true).CountAsync(ct);
			res.PensionFirst = await primaryEmploymentQuery.Where(x => x.HasPensionFirst == true).CountAsync(ct);
			res.PensionSecond = await primaryEmploymentQuery.Where(x => x.HasPensionSecond == true).CountAsync(ct);
			res.MedicalCheckup = await primaryEmploymentQuery.Where(x => x.HasMedicalCheckup == true).CountAsync(ct);
			
			// Groups on the whole VerificationDate value. The null filter above means the default
			// fallback for Year is never used, and the groups come back in ascending Year order.
			var verificationByYears = await baseQuery
				.Where(x => x.VerificationDate != null)
				.GroupBy(x => x.VerificationDate)
				.Select(s => new CheckedByYear
				{
					Year = s.Key!.GetValueOrDefault(), Checked = s.Count()
				})
				.OrderBy(o => o.Year)
				.ToArrayAsync(ct);

			res.CheckedByYear = verificationByYears;

			// Checked is the sum of the group counts: groups of 3 and 5 give 8.
			foreach (var res1 in res.CheckedByYear)
			{
				res.Checked += res1.Checked;
			}

			// Rows with no class are left out, so 10 workplaces with 2 unclassified give class
			// totals that sum to 8.
			var workplacesByClass = await baseQuery
				.Where(x => x.ClassOfConditions != null)
				.GroupBy(g => g.ClassOfConditions!.Value)
				.Select(s => new WorkplacesByClass
				{
					Class = s.Key,
					Workplaces = s.Count()
				})
				.OrderBy(o => o.Class)
				.ToArrayAsync(ct);

			res.WorkplacesByClass = workplacesByClass;
			return res;
		}
		catch (Exception e)
		{
			// Cancellation also ends up here and yields null, so callers must treat null as
			// failure.
			_logger.LogError(e, "Ошибка получения сводных данных оценок условий труда");
			return null;
		}
	}
}
