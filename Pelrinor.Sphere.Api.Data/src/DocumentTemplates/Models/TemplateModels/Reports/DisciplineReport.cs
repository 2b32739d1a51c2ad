/*
 * Holds one responsible person's execution-discipline report, with a header (name, identifier,
 * period and creation date) and four sections. The period is set by the constructor, and each
 * section is attached afterwards through a chained Add method that returns the same instance. The
 * protected period-only constructor lets the summary report reuse the header and sections for its
 * totals row, where the name is filled in later.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Отчет по исполнительской дисциплине по одному из полномочных.
    /// </summary>
    public class DisciplineReport
	{
		#region Шапка отчета
		/// <summary>
		/// ФИО ответственного
		/// </summary>
		[TemplateValue(IsRequired = true)]
        public string ResponsibleName { get; protected set; }

		/// <summary>
		/// UID ответственного
		/// </summary>
		public Guid ResponsibleUid { get; protected set; }

        /// <summary>
        /// Начало периода
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy")]
		public DateTime FromDate { get; protected set; }

        /// <summary>
        /// Конец периода
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy")]
		public DateTime ToDate { get; protected set; }

		/// <summary>
		/// Дата формирования отчета
		/// </summary>
		[TemplateValue(Format = "dd.MM.yyyy")]
		public DateTime ReportCreationDate
		{
			get
			{
				// This is evaluated on every read, so the date reflects the moment the template
				// reads it, in local time, and is not the moment the object was built.
				return DateTime.Now;
			}
		}
		#endregion

		/// <summary>
		/// Поручения
		/// </summary>
		[TemplateValue(IsRequired = true)]
        public DocActionsDisciplineReport ActionsReport { get; protected set; }
        /// <summary>
        /// Рассмотрения
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public RatificationsDisciplineReport RatificationsReport { get; protected set; }
        /// <summary>
        /// Проект задачи
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public TasksDisciplineReport TasksReport { get; protected set; }

		/// <summary>
		/// Договоры
		/// </summary>
		[TemplateValue]
		public ContractsDisciplineReport ContractsReport { get; protected set; }


		#region Конструкторы
		protected DisciplineReport(Period period)
        {
            // A missing period bound becomes the default value of its type instead of throwing, so
            // the formatted date in the template is then that default rather than an empty cell.
            FromDate = period.Start.GetValueOrDefault().DateTime;
			ToDate = period.End.GetValueOrDefault().DateTime;
		}

		public DisciplineReport(Guid responsibleUid, string responsibleName, Period period) : this(period)
		{
			ResponsibleUid = responsibleUid;
			ResponsibleName = responsibleName;
		}
		#endregion

		#region Методы добавления пунктов отчетов
		/// <summary>
		/// Each Add method replaces any section set before, and accepts null. A report later passed
		/// to the summary must have its actions, ratifications and tasks sections set, because the
		/// summary's totals read them without a null check; only the contracts section may stay
		/// null.
		/// </summary>
		public DisciplineReport AddActionsReport(DocActionsDisciplineReport docsActions)
        {
            ActionsReport = docsActions;
            return this;
        }

        public DisciplineReport AddRatificationsReport(RatificationsDisciplineReport ratProcesses)
        {
            RatificationsReport = ratProcesses;
            return this;
        }

        public DisciplineReport AddTasksReport(TasksDisciplineReport tasksReport)
        {
            TasksReport = tasksReport;
            return this;
        }

        public DisciplineReport AddContractsReport(ContractsDisciplineReport contractsReport)
        {
            ContractsReport = contractsReport;
            return this;
        }
		#endregion
	}
}
