/*
 * Contract statuses as nine single bits from 1 to 256, each captioned; no member is zero, so the
 * enum's default value matches none of them.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
	public enum Статусы_договора_enum
	{
		[Description("Прогноз")]
		Прогноз = 1,
		[Description("Оформляется")]
		Оформляется = 2,
		[Description("Действующий")]
		Действующий = 4,
		[Description("Прекращеный")]
		Прекращеный = 8,
		[Description("Завершенный")]
		Завершенный = 16,
		[Description("На проверке")]
		На_проверке = 32,
		[Description("Одобрен")]
		Одобрен = 64,
		[Description("Предварительно одобрен")]
		Предварительно_одобрен = 128,
		[Description("Отклонен")]
		Отклонен = 256
	}
}
