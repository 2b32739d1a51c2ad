using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Тип замечания к процессу согласования
	/// </summary>
	public enum ProcessAdmonitionType
	{
		/// <summary>
		/// Замечание
		/// </summary>
		[Description("Замечание")]
		Admonition = 1,

		/// <summary>
		/// Вопрос
		/// </summary>
		[Description("Вопрос")]
		Question = 2
	}
}
