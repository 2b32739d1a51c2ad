namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;

/// <summary>
/// Contract counters for one person; this section may be null in a per-person report and is then
/// counted as zero in the summary.
/// </summary>
public class ContractsDisciplineReport
{
	/// <summary>
	/// Количество ознакомлений с листом согласования в статусах "В работе", "Не просмотрено", "Просмотрено", "Изменено" за выбранный период
	/// </summary>
	[TemplateValue]
	public int DocContractRespCountByPeriodTotal { get; set; }

	/// <summary>
	/// Количество договоров автора за выбранный период
	/// </summary>
	[TemplateValue]
	public int DocContractAuthorCountByPeriodTotal { get; set; }
}
