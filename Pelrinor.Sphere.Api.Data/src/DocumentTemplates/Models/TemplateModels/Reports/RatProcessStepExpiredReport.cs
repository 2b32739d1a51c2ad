namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Информация о просроченных шагах процесса рассмотрения
    /// </summary>
    public class RatProcessStepExpiredReport
    {
        /// <summary>
        /// ФИО ответственного исполнителя
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string ResponsibleName { get; set; }
        /// <summary>
        /// Название процесса
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string RatProcessName { get; set; }
        /// <summary>
        /// ФИО разместившего процесс
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string RatProcessAuthor { get; set; } //Автор процесса
        /// <summary>
        /// ФИО автора шага
        /// </summary>
        [TemplateValue]
        public string StepAuthor { get; set; }

        /// <summary>
        /// Дата с которой необходимо выполнить работу
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime DateBegin { get; set; }

        /// <summary>
        /// Дата принятия работы
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime? DateReceived { get; set; }
        /// <summary>
        /// Контрольный срок выполнения
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime? DateEnd { get; set; }
        /// <summary>
        /// Дата просмотра
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime? DateRead { get; set; }	// Дата просмотра
        
        /// <summary>
        /// Классификатор дат
		/// ShortCalendarEvent
		/// StepBegin - DateBegin - Дата с которой необходимо выполнить работу
		/// StepStartAcceptance - DateReceived - Дата принятия работы
		/// StepTerm - DateEnd - Контрольный срок выполнения
		/// ShortRead - DateRead - Дата просмотра
		/// RatProcessStepEndDate - DateClose - Дата завершения
		/// </summary>
		[TemplateValue(Format = "dd.MM.yyyy HH:mm")]
		public DateTime? DateClose { get; set; } // Дата завершения

		/// <summary>
		/// Идентификатор процесса
		/// </summary>
		[TemplateValue]
		public int RatProcessId { get; set; }
	}
}
