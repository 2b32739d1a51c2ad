namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Период фильтра; 0 - без периода
/// </summary>
public enum FilterPeriod
{
	СЕГОДНЯ = 1,
	ВЧЕРА,
	ДЕНЬ_7,
	НЕДЕЛЯ,
	НЕДЕЛЯ_прошлая,
	ДЕНЬ_30,
	МЕСЯЦ,
	МЕСЯЦ_прошлый
}
