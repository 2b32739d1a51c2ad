namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Раздел отчета об исполнительской дисциплине - рассмотрения
    /// </summary>
	public class RatificationsDisciplineReport
    {
        /// <summary>
        /// Количество рассмотрений в статусах "В работе", "В работе", "Изменено"
        /// </summary>
        [TemplateValue]
        public int RatProcessesTotal { get; set; }
        /// <summary>
        /// Количество рассмотрений в статусах "В работе", "В работе", "Изменено" с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int RatProcessesTotalExpired { get; set; }

        /// <summary>
        /// Количество рассмотрений в статусе "В работе", "Не просмотрено"
        /// </summary>
        [TemplateValue]
        public int RatProcessesNotDone { get; set; }
        /// <summary>
        /// Количество рассмотрений в статусе "В работе", "Не просмотрено" с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int RatProcessesNotDoneExpired { get; set; }

        /// <summary>
        /// Количество рассмотрений в статусе "Согласовано"
        /// </summary>
        [TemplateValue]
        public int RatProcessesDone { get; set; }
        /// <summary>
        /// Количество рассмотрений в статусе "Согласовано" с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int RatProcessesDoneExpired { get; set; }

        /// <summary>
        /// Средний срок рассмотрения документа
        /// </summary>
        [TemplateValue(Format = "N1")]
        public double RatProcessesMeanProcessingTime { get; set; }

        /// <summary>
        /// Количество рассмотрений по которым ответил полномочный за период
        /// </summary>
        [TemplateValue]
        public int RatProcessesRespCountByPeriod { get; set; }
    }
}
