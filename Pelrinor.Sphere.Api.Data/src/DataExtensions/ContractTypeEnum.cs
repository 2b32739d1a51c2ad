using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы договоров
	/// </summary>
	public enum ContractTypeEnum
	{
		/// <summary>
		/// Прочее
		/// </summary>
		[Description("Прочее")]
		Other = 0,

		/// <summary>
		/// Договор исполнителя
		/// </summary>
		[Description("Договор исполнителя")]
		Contractors = 1,

		/// <summary>
		/// Договор заказчика
		/// </summary>
		[Description("Договор заказчика")]
		Customers = 2,

		/// <summary>
		/// Договор внешний
		/// </summary>
		[Description("Договор внешний")]
		External = 4,

		/// <summary>
		/// Гарантия
		/// </summary>
		[Description("Гарантия")]
		Guarantee = 8,

		/// <summary>
		/// Процедура размещения заказа
		/// </summary>
		[Description("Процедура размещения заказа")]
		PPO = 16
	}
}
