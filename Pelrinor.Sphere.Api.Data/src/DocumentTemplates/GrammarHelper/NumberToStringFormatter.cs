/*
 * Spells out an integer in Russian words, for example 2021 as "две тысячи двадцать один". Each
 * typed Format overload and the ICustomFormatter entry box the value and pass it to the private
 * Format. That method accepts only byte, sbyte, int, uint, long and ulong and hands the value to
 * GetValue. GetValue spells the number one three-digit group at a time, from units upward, through
 * StringifyValue, and prepends each group with the scale word that CaseValue picks by Russian
 * plural form.
 */
using System;
using System.Text;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.GrammarHelper
{
	public sealed class NumberToStringFormatter : IFormatProvider, ICustomFormatter
	{
		private static readonly string[] Tens = { "", "десять ", "двадцать ", "тридцать ", "сорок ",
			"пятьдесят ", "шестьдесят ", "семьдесят ", "восемьдесят ", "девяносто " };

		private static readonly string[] Hundreds = { "", "сто ", "двести ", "триста ", "четыреста ",
			"пятьсот ", "шестьсот ", "семьсот ", "восемьсот ", "девятьсот " };

		public string Format(byte arg) { return Format((object)arg); }

		public string Format(sbyte arg) { return Format((object)arg); }

		public string Format(int arg) { return Format((object)arg); }

		public string Format(uint arg) { return Format((object)arg); }

		public string Format(long arg) { return Format((object)arg); }

		public string Format(ulong arg) { return Format((object)arg); }

		string ICustomFormatter.Format(string format, object arg, IFormatProvider formatProvider)
		{
			return Format(arg);
		}

		/// <summary>
		/// Returning itself for ICustomFormatter lets an instance be passed as the provider to
		/// string.Format, whose placeholders then come here; the format string is ignored.
		/// </summary>
		object IFormatProvider.GetFormat(Type formatType)
		{
			if (formatType == typeof(ICustomFormatter))
			{
				return this;
			}
			return null;
		}

		private string Format(object arg)
		{
			if (arg == null)
				return string.Empty;
			if (arg.GetType() != typeof(byte) &&
				arg.GetType() != typeof(sbyte) &&
				arg.GetType() != typeof(int) &&
				arg.GetType() != typeof(uint) &&
				arg.GetType() != typeof(long) &&
				arg.GetType() != typeof(ulong))
				throw new FormatException("Input is invalid number");

			return GetValue(arg);
		}


		/// <summary>
		/// dynamic lets the same arithmetic run on each accepted integer type. Each step spells the
		/// lowest three digits of rest, then divides rest by 1000. Empty groups add nothing, and
		/// the final Trim removes trailing spaces.
		/// </summary>
		private static string GetValue(dynamic number)
		{
			if (number == 0) return "ноль";
			var isNegative = number < 0;
			if (isNegative)
				number = -number;

			dynamic rest = number;
			var rez = new StringBuilder();

			if (rest % 1000 != 0)
				rez.Append(StringifyValue(rest, true, "", "", ""));
			rest /= 1000;

			// Thousands are feminine in Russian, so male is false here to get "одна" and "две".
			rez.Insert(0, StringifyValue(rest, false, "тысяча", "тысячи", "тысяч"));
			rest /= 1000;

			rez.Insert(0, StringifyValue(rest, true, "миллион", "миллиона", "миллионов"));
			rest /= 1000;

			rez.Insert(0, StringifyValue(rest, true, "миллиард", "миллиарда", "миллиардов"));
			rest /= 1000;

			rez.Insert(0, StringifyValue(rest, true, "триллион", "триллиона", "триллионов"));
			rest /= 1000;

			rez.Insert(0, StringifyValue(rest, true, "триллиард", "триллиарда", "триллиардов"));

			if (isNegative)
				rez.Insert(0, "минус ");

			return rez.ToString().Trim();
		}

		private static string StringifyValue(dynamic number, bool male, string one, string two, string five)
		{
			var retstr = new[] { "", "один ", "два ", "три ", "четыре ", "пять ", "шесть ", "семь ", "восемь ", "девять ",
									"десять ", "одиннадцать ", "двенадцать ", "тринадцать ", "четырнадцать ",		"пятнадцать ", "шестнадцать ", "семнадцать ", "восемнадцать ", "девятнадцать " };
			if (number % 1000 == 0) return string.Empty;
			if (!male)
			{
				retstr[1] = "одна ";
				retstr[2] = "две ";
			}

			// For 2021 the units group is 21: no hundreds, then Tens[2] and retstr[1] give
			// "двадцать один ".
			var rez = new StringBuilder(Hundreds[number % 1000 / 100]);

			if (number % 1000 % 100 < 20)
			{
				rez.Append(retstr[number % 1000 % 100]);
			}
			else
			{
				rez.Append(Tens[number % 1000 % 100 / 10]);
				rez.Append(retstr[number % 1000 % 10]);
			}
			rez.Append(CaseValue(number % 1000, one, two, five));
			if (rez.Length != 0)
				rez.Append(" ");
			return rez.ToString();
		}

		private static string CaseValue(dynamic number, string one, string two, string five)
		{
			// Endings follow the last two digits. Values 11 to 20 reduced mod 20 stay 11 to 19 or
			// become 0 and fall to five; 21 and above use the last digit. So 2 picks "тысячи", 12
			// picks "тысяч" and 121 picks "тысяча".
			if ((number % 100) > 20)
				number %= 10;
			else
				number %= 20;

			switch ((int)number)
			{
				case 1: return one;
				case 2:
				case 3:
				case 4: return two;
				default: return five;
			}
		}
	}
}
