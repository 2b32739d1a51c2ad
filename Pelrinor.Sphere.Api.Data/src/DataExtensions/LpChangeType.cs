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
		PmoLists = 8,

		/// <summary>
		/// Имена, под которыми репозитории ПМО пишут изменения: добавление и обновление ПМО
		/// записываются на ПМО, изменения сотрудника в списке - на список
		/// </summary>
		[Description("ПМО")]
		Add = Pmo,
		[Description("ПМО")]
		Updated = Pmo,
		[Description("Списки ПМО")]
		Update = PmoLists,
		[Description("Списки ПМО")]
		Employee = PmoLists
	}
}
