using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы замещения
	/// </summary>
	public enum SubstitutionTypes
	{
		/// <summary>
		/// Никакие
		/// </summary>
		[Description("Никакие")]
		None = 0,

		/// <summary>
		/// Согласования
		/// </summary>
		[Description("Согласования")]
		Ratifications = 1,

		/// <summary>
		/// Документооборот
		/// </summary>
		[Description("Документооборот")]
		Documents = 2,

		/// <summary>
		/// Задачи
		/// </summary>
		[Description("Задачи")]
		Tasks = 4,

		/// <summary>
		/// Все
		/// </summary>
		[Description("Все")]
		All = Ratifications | Documents | Tasks,

		// Имена, под которыми разделы программы спрашивают замещения; каждое из них - один из видов выше.

		/// <summary>
		/// Согласования: процессы согласования, ответственные в них и утверждение документов
		/// </summary>
		Ratification = Ratifications,
		RatificationRes = Ratifications,
		Agreement = Ratifications,
		ApproveDocuments = Ratifications,

		/// <summary>
		/// Документооборот: письма, поручения, исполнение, контроль и действия по документам
		/// </summary>
		Letters = Documents,
		LetterRead = Documents,
		LetterReview = Documents,
		MyCorrespondence = Documents,
		Execution = Documents,
		Control = Documents,
		Prepare = Documents,
		Directives = Documents,
		Viewing = Documents,
		Assignment = Documents,
		Staff = Documents,
		Action = Documents,
		Actions = Documents,
		OnlyAsDelegate = Documents,

		/// <summary>
		/// Задачи: задачи и проекты, календари
		/// </summary>
		PRO_TASKS = Tasks,
		Projects = Tasks,
		Calendars = Tasks,
		CalendarRole = Tasks
	}
}
