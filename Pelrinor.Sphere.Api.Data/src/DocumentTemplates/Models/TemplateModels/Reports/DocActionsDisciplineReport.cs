namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Раздел отчета об исполнительской дисциплине - поручения
    /// </summary>
    public class DocActionsDisciplineReport
    {
        /// <summary>
        /// Количество поручений ИЛИ проверок по абсолютному контролю в открытых документах в статусах "не рассмотрено", "не исполнено", "готово", "рассмотрено" за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsTotal { get; set; }
        /// <summary>
        /// Количество поручений ИЛИ проверок по абсолютному контролю в открытых документах в статусах "не рассмотрено", "не исполнено", "готово", "рассмотрено" за выбранный период с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int DocActionsTotalExpired { get; set; }

        /// <summary>
        /// Количество поручений в статусах "не рассмотрено", "не исполнено" за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsNotDone { get; set; }
        /// <summary>
        /// Количество поручений в статусах "не рассмотрено", "не исполнено" за выбранный период с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int DocActionsNotDoneExpired { get; set; }

        /// <summary>
        /// Количество поручений в статусах "готово", "рассмотрено" за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsReady { get; set; }
        /// <summary>
        /// Количество поручений в статусах "готово", "рассмотрено" за выбранный период с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int DocActionsReadyExpired { get; set; }

        /// <summary>
        /// Количество завершенных поручений ИЛИ Количество поручений закрытых проверок по абсолютному контролю за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsDone { get; set; }
        /// <summary>
        /// Количество завершенных поручений ИЛИ Количество поручений закрытых проверок по абсолютному контролю за выбранный период с истекшим контрольным сроком
        /// </summary>
        [TemplateValue]
        public int DocActionsDoneExpired { get; set; }

        /// <summary>
        /// Количество выполненных поручений ответственным лично закрытых за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsDoneSelfCount { get; set; }

        /// <summary>
        /// Количество выполненных поручений за ответственного ИЛИ выполненных заместителем или назначенного ответственного закрытых за выбранный период
        /// </summary>
        [TemplateValue]
        public int DocActionsDoneSubstituteCount { get;set;}

        /// <summary>
        /// (% поручений или проверок по абсолютному контролю закрытых ответственным лично за выбранный период из поручений или проверок по абсолютному контролю закрытых за выбранный период)
        /// </summary>
        [TemplateValue(Format= "P0")]//двойное значение, округленное до проценто
        public double DocActionsDoneSelf { get; set; }
        /// <summary>
        /// (% поручений или проверок по абсолютному контролю закрытых выполняющим лицом за выбранный период из поручений или проверок по абсолютному контролю закрытых за выбранный период) "N%" = (100 * v).ToString(format, CultureInfo.CurrentCulture) + " %".
        /// </summary>
        [TemplateValue(Format = "P0")]//двойное значение, округленное до проценто
        public double DocActionsDoneSubstitute { get; set; }

        /// <summary>
        /// Средний срок исполнения поручения или проверки по абсолютному контролю (закрытых исполнителем лично за выбранный период) (в рабочих днях)
        /// </summary>
        [TemplateValue(Format = "N1")]
        public double DocActionsMeanProcessingTimeSelf { get; set; }
        /// <summary>
        /// Средний срок исполнения поручений или проверок по абсолютному контролю (закрытых выполняющим лицом за выбранный период) (в рабочих днях)
        /// </summary>
        [TemplateValue(Format = "N1")]
        public double DocActionsMeanProcessingTimeSubstitute { get; set; }
    }
}
