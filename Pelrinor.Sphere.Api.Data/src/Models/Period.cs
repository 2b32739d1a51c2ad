using System;

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
/// Date range in which either end may be null, meaning open.
/// </summary>
public struct Period
{
	public Period(DateTimeOffset? begin, DateTimeOffset? end)
	{
		Start = begin;
		End = end;
	}

	/// <summary>
	/// Ranges are built from the local date at the moment of the call. An unknown period leaves
	/// both ends null.
	/// </summary>
	public Period(FilterPeriod period)
	{
		switch (period)
		{
			case FilterPeriod.СЕГОДНЯ:
				Start = DateTime.Today;
				End = Start;
				break;
			case FilterPeriod.ВЧЕРА:
				Start = DateTime.Today.AddDays(-1);
				End = Start;
				break;
			case FilterPeriod.ДЕНЬ_7:
				Start = DateTime.Today.AddDays(-7);
				End = DateTime.Today;
				break;
			case FilterPeriod.НЕДЕЛЯ:
				// On a Wednesday (3) the shift is -2, on a Sunday (0) -6, so the range starts on Monday.
				int diff1 = -1 * (((int)DateTime.Today.DayOfWeek + 6) % 7);
				Start = DateTime.Today.AddDays(diff1);
				End = DateTime.Today;
				break;
			case FilterPeriod.НЕДЕЛЯ_прошлая:
				int diff2 = -1 * (((int)DateTime.Today.DayOfWeek + 6) % 7 + 7);
				Start = DateTime.Today.AddDays(diff2);
				End = DateTime.Today;
				break;
			case FilterPeriod.ДЕНЬ_30:
				Start = DateTime.Today.AddDays(-30);
				End = DateTime.Today;
				break;
			case FilterPeriod.МЕСЯЦ:
				Start = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
				End = DateTime.Today;
				break;
			case FilterPeriod.МЕСЯЦ_прошлый:
				DateTime lmonth = DateTime.Today.AddMonths(-1);
				Start = new DateTime(lmonth.Year, lmonth.Month, 1);
				End = DateTime.Today;
				break;
			default:
				Start = null;
				End = null;
				break;
		}
	}
	public DateTimeOffset? Start { get; set; }
	public DateTimeOffset? End { get; set; }
	/// <summary>
	/// Null when either end is null.
	/// </summary>
	public TimeSpan? Interval { get => End - Start; }

	/// <summary>
	/// A null Start counts as the earliest possible value and a null End as the latest, so the
	/// other range's bound wins. Returns null only when both ends are set and Start is later than End.
	/// </summary>
	public static Period? IntersectMax(Period range1, Period range2)
	{
		Period result = new()
		{
			Start = range1.Start.GetValueOrDefault() < range2.Start.GetValueOrDefault() ? range2.Start : range1.Start,
			End = range1.End.GetValueOrDefault(DateTimeOffset.MaxValue) < range2.End.GetValueOrDefault(DateTimeOffset.MaxValue) ? range1.End : range2.End,
		};

		if (result.Start.HasValue && result.End.HasValue && result.Start > result.End)
		{
			return null;
		}

		return result;
	}

	/// <summary>
	/// Missing ends print as "-".
	/// </summary>
	public override string ToString()
	{
		return "С " + (Start?.LocalDateTime.ToString() ?? "-") + " по " + (End?.LocalDateTime.ToString() ?? "-");
	}
}
