namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Информация о просроченных поручениях ИЛИ просроченных контрольных проверках по абсолютному контролю
    /// </summary>

    public class DocActionsExpiredReport
    {
        /// <summary>
        /// ФИО ответственного исполнителя
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string ResponsibleName { get; set; }
        /// <summary>
        /// ФИО разместившего поручение
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string InitiatorName { get; set; }
        /// <summary>
        /// Наименование документа
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string DocName { get; set; }
		/// <summary>
		/// Номер документа
		/// </summary>
		[TemplateValue(IsRequired = true)]
		public string DocNum { get; set; }
		/// <summary>
		/// Текст поручения
		/// </summary>
		[TemplateValue(IsRequired = true)]
        public string Cause { get; set; }
        /// <summary>
        /// Дата с которой необходимо выполнить работу
        /// </summary>
        [TemplateValue(Format="dd.MM.yyyy HH:mm")]
        public DateTime DateBegin { get; set; }
        /// <summary>
        /// Контрольный срок выполнения
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime DateEnd { get; set; }
		/// <summary>
		/// Дата ознакомления с поручением
		/// </summary>
		[TemplateValue(Format = "dd.MM.yyyy HH:mm")]
		public DateTime? DateReady { get; set; }
        /// <summary>
        /// Дата выполнения работы
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime? DateDone { get; set; }

        /// <summary>
        /// Идентификатор документа
        /// </summary>
        [TemplateValue]
		public int DocId { get; set; }
    }
}
