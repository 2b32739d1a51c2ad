/*
 * Computes the next document number as a string from a counter row, based on its MacroType.
 * Template and Counter are NotMapped and carried together only in memory.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocNumeration
{
	public DocNumeration()
	{
	}

	public DocNumeration(DocNumerationTemplates docNumerationTemplate, DocNumerationCounters docNumerationCounter)
	{
		Template = docNumerationTemplate;
		Counter = docNumerationCounter;
	}

	[NotMapped]
	public DocNumerationTemplates Template { get; set; }

	[NotMapped]
	public DocNumerationCounters Counter { get; set; }


	/// <summary>
	/// Reads only the counter passed in and the local DateTime.Now, and changes nothing. A null
	/// counter gives "1".
	/// </summary>
	public static string GetNextDocCounter(DocNumerationCounters Counter)
	{
		if (Counter == null)
		{
			return (1).ToString();
		}
		string counter = Counter.Counter;
		int macrotype = Counter.MacroType;
		DateTime generated = Counter.DateGenerated ?? default;
		int counterInt = 0;
		// Non-numeric text leaves counterInt at 0, so case 0 returns "1".
		_ = int.TryParse(counter, out counterInt);

		switch (macrotype)
		{
			//Сквозная
			case 0:
				counterInt++;
				return $"{counterInt}";
			//Годовая
			case 1:
				// The counter restarts at "1" when it was last generated in an earlier year.
				if (generated.Year < DateTime.Now.Year)
				{
					return (1).ToString();
				}
				else
				{
					counterInt++;
					return $"{counterInt}";
				}
			//Годовая с нумерацией по дням
			case 2:
				// Counter "5" from the same year but another day becomes 5+2+1, giving "8". After
				// a new year the start is 0+2+1, giving "3". On the same day it gives "6".
				if (generated.Year < DateTime.Now.Year)
				{
					counterInt = 0;
				}
				if (generated.DayOfYear != DateTime.Now.DayOfYear)
				{
					counterInt += 2;
				}
				return $"{++counterInt}";
			//Годовая с нумерацией по дням, начинающаяся с номера дня в году
			case 3:
				// The first three characters are the day of year. Counter "0457" on day 45 gives
				// "045" followed by 8, which is "0458".
				if (counter != null && counter.Length >= 3)
				{
					if (int.TryParse(counter[..3], out int dayYear))
					{
						if (dayYear == DateTime.Now.DayOfYear)
						{
							if (!int.TryParse(counter[3..], out counterInt))
							{
								return $"{DateTime.Now.DayOfYear:000}" + $"{1}";
							}
							return $"{DateTime.Now.DayOfYear:000}" + $"{++counterInt}";
						}
					}
				}
				// On a new day, or with an unreadable prefix, only the three-digit day is
				// returned, for example "045".
				return $"{DateTime.Now.DayOfYear:000}";
			// MacroType values outside 0–3 give an empty string.
			default:
				return string.Empty;
		}
	}
}
