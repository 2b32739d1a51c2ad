using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Состояние заявки на ПМО
	/// </summary>
	public enum LpPmoListState
	{
		/// <summary>
		/// Подготавливается
		/// </summary>
		[Description("Подготавливается")]
		Preparing = 0,

		/// <summary>
		/// Готов к проверке
		/// </summary>
		[Description("Готов к проверке")]
		ReadyForCheck = 1,

		/// <summary>
		/// Доработать
		/// </summary>
		[Description("Доработать")]
		Rejected = 2,

		/// <summary>
		/// Одобрен
		/// </summary>
		[Description("Одобрен")]
		Approved = 3,

		/// <summary>
		/// Имена, под которыми состояния спрашивают репозитории ПМО: созданный, формируемый и
		/// редактируемый список подготавливается, поданный ждёт проверки, завершённый одобрен
		/// </summary>
		[Description("Подготавливается")]
		Created = Preparing,
		[Description("Подготавливается")]
		Form = Preparing,
		[Description("Подготавливается")]
		Edited = Preparing,
		[Description("Готов к проверке")]
		WaitingForProcess = ReadyForCheck,
		[Description("Одобрен")]
		Completion = Approved
    }
}
