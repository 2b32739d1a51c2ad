namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Информация о просроченных поручениях ИЛИ просроченных контрольных проверках по абсолютному контролю
    /// </summary>

    public class DocActionsExpiredReport
    {
        public DocActionsExpiredReport()
        {
        }

        /// <summary>
        /// Поручение документа; имена ответственного и инициатора находят по их Uid
        /// </summary>
        public DocActionsExpiredReport(int? docId, string docName, string docNum, Guid? responsibleUid, Guid? initiatorUid,
            DateTime? dateReady, DateTime? dateDone, DateTime dateBegin, DateTime dateEnd)
        {
            DocId = docId.GetValueOrDefault();
            DocName = docName;
            DocNum = docNum;
            ResponsibleUid = responsibleUid;
            InitiatorUid = initiatorUid;
            DateReady = dateReady;
            DateDone = dateDone;
            DateBegin = dateBegin;
            DateEnd = dateEnd;
        }

        public Guid? ResponsibleUid { get; set; }

        public Guid? InitiatorUid { get; set; }

        /// <summary>
        /// Идентификатор поручения (0 - срок истек у самого документа)
        /// </summary>
        [TemplateValue]
        public int Actionid { get; set; }

        /// <summary>
        /// Истекший срок исполнения
        /// </summary>
        [TemplateValue(Format = "dd.MM.yyyy HH:mm")]
        public DateTime? DateExpired { get; set; }

        /// <summary>
        /// Регистрационный номер документа
        /// </summary>
        [TemplateValue]
        public string DocRegNumber { get; set; }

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
