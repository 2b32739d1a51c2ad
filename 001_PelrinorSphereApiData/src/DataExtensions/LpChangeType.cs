using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы признаков
	/// </summary>
	public enum LpChangeType
	{
		/// <summary>
		/// СОУТ
		/// </summary>
		[Description("СОУТ")]
		Sout = 1,
		
		/// <summary>
		/// Обучение персонала
		/// </summary>
		[Description("Обучение персонала")]
		EmployeeTraining = 2,

		/// <summary>
		/// ПМО
		/// </summary>
		[Description("ПМО")]
		Pmo = 4,

		/// <summary>
		/// Списки ПМО
		/// </summary>
		[Description("Списки ПМО")]
		PmoLists = 8
	}
}
