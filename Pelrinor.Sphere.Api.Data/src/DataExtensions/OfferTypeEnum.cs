using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы договоров
	/// </summary>
	public enum OfferTypeEnum
	{
		/// <summary>
		/// Договор
		/// </summary>
		[Description("Договор")]
		Contract = 1,

		/// <summary>
		/// Договор рамочный
		/// </summary>
		[Description("Договор рамочный")]
		FrameworkContract = 2,

		/// <summary>
		/// Спецификация
		/// </summary>
		[Description("Спецификация")]
		Specification = 4,

		/// <summary>
		/// Счет
		/// </summary>
		[Description("Счет")]
		Invoice = 8,

		/// <summary>
		/// Счет-договор
		/// </summary>
		[Description("Счет-договор")]
		InvoiceContract = 16,

		/// <summary>
		/// Товарный чек
		/// </summary>
		[Description("Товарный чек")]
		Receipt = 32,

		/// <summary>
		/// Доп. соглашение
		/// </summary>
		[Description("Доп. соглашение")]
		AdditionalAgreement = 64,

		/// <summary>
		/// Акт
		/// </summary>
		[Description("Акт")]
		Act = 128,

		/// <summary>
		/// Протокол разногласий
		/// </summary>
		[Description("Протокол разногласий")]
		DisagreementProtocol = 256,

		/// <summary>
		/// Соглашение о расторжении
		/// </summary>
		[Description("Соглашение о расторжении")]
		TerminationAgreement = 512,

		/// <summary>
		/// Договор-счет
		/// </summary>
		[Description("Договор-счет")]
		InvoiceAgreement = 1024,

		/// <summary>
		/// Ведомость поставки
		/// </summary>
		[Description("Ведомость поставки")]
		DeliveryList = 2048,

		/// <summary>
		/// Протокол цены
		/// </summary>
		[Description("Протокол цены")]
		PriceProtcol = 4096,

		/// <summary>
		/// Протокол согласования разногласий
		/// </summary>
		[Description("Протокол согласования разногласий")]
		ProtcoOfDisagreement = 8192
	}
}
