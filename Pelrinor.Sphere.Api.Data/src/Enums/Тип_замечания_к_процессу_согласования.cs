/*
 * Remark kinds, remark or question; numbers equal ProcessAdmonitionType's.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
	public enum Тип_замечания_к_процессу_согласования
	{
		[Description("Замечание")]
		Замечание = 1,
		[Description("Вопрос")]
		Вопрос = 2
	}
}
