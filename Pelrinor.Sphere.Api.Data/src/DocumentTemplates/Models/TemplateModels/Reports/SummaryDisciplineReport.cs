/*
 * Builds the summary discipline report. Per-person reports and four lists of overdue items are
 * appended through chained Add methods, and BuildTotal then fills the inherited header and
 * sections with a totals row named "Итого". Calls must follow that order, because BuildTotal reads
 * only the reports added so far. QrString reads the inherited sections, which stay null until
 * BuildTotal runs with at least one report, so reading it earlier throws NullReferenceException.
 * The period shared by the header and all rows comes from the constructor.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Сводный отчет по исполнительской  дисциплине. <br />
    /// Содержит список отчетов по каждому исполнителю. <br />
    /// Содержит список просроченных в указанном периоде поручений по каждому исполнителю. <br />
    /// </summary>
    public class SummaryDisciplineReport : DisciplineReport, IReportTemplateData
    {
        /// <summary>
        /// Имя автора отчета
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public string CurrentUserName { get; set; }

        /// <summary>
        /// Текст для QR-кода
        /// </summary>
        [TemplateValue]
        public string QrString =>
            $"С {FromDate:dd.MM.yyyy} по {ToDate:dd.MM.yyyy} " +
                $"{ResponsibleName}: " +
                $"{ActionsReport.DocActionsTotal}; " +
                $"{ActionsReport.DocActionsTotalExpired}; " +
                $"{ActionsReport.DocActionsNotDone}; " +
                $"{ActionsReport.DocActionsNotDoneExpired}; " +
                $"{ActionsReport.DocActionsReady}; " +
                $"{ActionsReport.DocActionsReadyExpired}; " +
                $"{ActionsReport.DocActionsDone}; " +
                $"{ActionsReport.DocActionsDoneExpired}; " +
                $"{ActionsReport.DocActionsDoneSubstituteCount}; " +
                $"{ActionsReport.DocActionsDoneSelf}; " +
                $"{ActionsReport.DocActionsDoneSubstitute}; " +
                $"{ActionsReport.DocActionsMeanProcessingTimeSelf}; " +
                $"{ActionsReport.DocActionsMeanProcessingTimeSubstitute}; " +
                $"{RatificationsReport.RatProcessesTotal}; " +
                $"{RatificationsReport.RatProcessesTotalExpired}; " +
                $"{RatificationsReport.RatProcessesNotDone}; " +
                $"{RatificationsReport.RatProcessesNotDoneExpired}; " +
                $"{RatificationsReport.RatProcessesDone}; " +
                $"{RatificationsReport.RatProcessesDoneExpired}; " +
                $"{RatificationsReport.RatProcessesMeanProcessingTime}; " +
                $"{TasksReport.TasksTotal}; " +
                $"{TasksReport.TasksTotalExpired}; " +
                $"{TasksReport.TasksNotDone}; " +
                $"{TasksReport.TasksNotDoneExpired}; " +
                $"{TasksReport.TasksDone}; " +
                $"{TasksReport.TasksDoneExpired}; " +
                $"{TasksReport.TasksEntrusted}";


        /// <summary>
        /// Список отчетов по каждому исполнителю
        /// </summary>
        [TemplateValue(IsRequired = true)]
        public IEnumerable<DisciplineReport> Reports { get; private set; }

        /// <summary>
        /// Список просроченных в указанном периоде поручений по каждому исполнителю
        /// </summary>
        [TemplateValue]
        public IEnumerable<DocActionsExpiredReport> DocActionsExpired { get; private set; }

        /// <summary>
        /// Список просроченных в указанном периоде контрольных поручений по каждому исполнителю
        /// </summary>
        [TemplateValue]
        public IEnumerable<DocActionsExpiredReport> DocActionsExpiredDelegate { get; private set; }

        /// <summary>
        /// Список просроченных в указанном периоде ознакомлений по каждому исполнителю
        /// </summary>
        [TemplateValue]
        public IEnumerable<DocActionsExpiredReport> DocActionsExpiredAcquaint { get; private set; }

        /// <summary>
        /// Список просроченных в указанном периоде шагов согласования по каждому исполнителю
        /// </summary>
        [TemplateValue]
        public IEnumerable<RatProcessStepExpiredReport> RatStepsExpired { get; private set; }

        #region Конструктор
        /// <summary>
        /// The base constructor sets only the period; the responsible name stays unset until
        /// BuildTotal assigns it.
        /// </summary>
        public SummaryDisciplineReport(string authorName, Period period) : base(period)
        {
            CurrentUserName = authorName;
            // Each collection starts as a List, and because the setters are private these are the
            // only instances, so the ICollection casts in the Add methods always succeed.
            Reports = new List<DisciplineReport>();
            DocActionsExpired = new List<DocActionsExpiredReport>();
            DocActionsExpiredDelegate = new List<DocActionsExpiredReport>();
            DocActionsExpiredAcquaint = new List<DocActionsExpiredReport>();
            RatStepsExpired = new List<RatProcessStepExpiredReport>();
        }
        #endregion

        #region Добавление пунктов отчета
        /// <summary>
        /// Добавление отчета по исполнительской дисциплине по одному из ответственных
        /// </summary>
        public SummaryDisciplineReport AddDisciplineReport(DisciplineReport report)
        {
            ((ICollection<DisciplineReport>)Reports).Add(report);
            // The report is stored by reference, so changes made to it before BuildTotal runs
            // still show in the totals.
            return this;
        }

        /// <summary>
        /// Добавление списка поручений с истекшим контрольным сроком
        /// </summary>
        public SummaryDisciplineReport AddExpiredDocActionsReports(IEnumerable<DocActionsExpiredReport> actionsExpiredReports)
        {
            // Items are appended in the order given, with no duplicate check, so passing the same
            // items twice lists them twice; a null argument throws when the loop starts.
            foreach (var item in actionsExpiredReports)
                ((ICollection<DocActionsExpiredReport>)DocActionsExpired).Add(item);
            return this;
        }

        /// <summary>
        /// Добавление списка контрольных поручений с истекшим контрольным сроком
        /// </summary>
        public SummaryDisciplineReport AddDelegateExpiredDocActionsReports(IEnumerable<DocActionsExpiredReport> actionsExpiredReports)
        {
            // This follows the same append rules as the plain overdue list, with a separate target
            // list.
            foreach (var item in actionsExpiredReports)
                ((ICollection<DocActionsExpiredReport>)DocActionsExpiredDelegate).Add(item);
            return this;
        }

        /// <summary>
        /// Добавление списка ознакомлений с истекшим контрольным сроком
        /// </summary>
        public SummaryDisciplineReport AddAcquaintExpiredDocActionsReports(IEnumerable<DocActionsExpiredReport> actionsExpiredReports)
        {
            // The same append rules apply here; only the target list differs.
            foreach (var item in actionsExpiredReports)
                ((ICollection<DocActionsExpiredReport>)DocActionsExpiredAcquaint).Add(item);
            return this;
        }

        /// <summary>
        /// Добавление списка шагов согласований с истекшим сроком
        /// </summary>
        public SummaryDisciplineReport AddRatStepsExpiredReports(IEnumerable<RatProcessStepExpiredReport> expiredStepsReports)
        {
            // The same append rules apply here; the target is the overdue approval-step list.
            foreach (var item in expiredStepsReports)
                ((ICollection<RatProcessStepExpiredReport>)RatStepsExpired).Add(item);
            return this;
        }
        #endregion

        #region Подсчет итогов
        /// <summary>
        /// Подсчет сумм по списку отчетов
        /// </summary>
        public void BuildTotal()
        {
            //Фио
            ResponsibleName = "Итого";

            // The name is assigned before this check, so with no reports the row is still called
            // "Итого" but its sections are left as they were. The early return also keeps the
            // averages below from dividing by a zero count.
            if (!Reports.Any())
                return;

            #region Поручения
            // An existing section is reused, and every field below is overwritten from Reports.
            // Calling BuildTotal again on the same reports therefore gives the same totals.
            if (ActionsReport == null)
                ActionsReport = new DocActionsDisciplineReport();

            // Every added report needs a non-null actions section, or this lambda throws.
            ActionsReport.DocActionsTotal = Reports.Sum(x => x.ActionsReport.DocActionsTotal);
            ActionsReport.DocActionsTotalExpired = Reports.Sum(x => x.ActionsReport.DocActionsTotalExpired);

            ActionsReport.DocActionsNotDone = Reports.Sum(x => x.ActionsReport.DocActionsNotDone);
            ActionsReport.DocActionsNotDoneExpired = Reports.Sum(x => x.ActionsReport.DocActionsNotDoneExpired);

            ActionsReport.DocActionsReady = Reports.Sum(x => x.ActionsReport.DocActionsReady);
            ActionsReport.DocActionsReadyExpired = Reports.Sum(x => x.ActionsReport.DocActionsReadyExpired);

            ActionsReport.DocActionsDone = Reports.Sum(x => x.ActionsReport.DocActionsDone);
            ActionsReport.DocActionsDoneExpired = Reports.Sum(x => x.ActionsReport.DocActionsDoneExpired);

            ActionsReport.DocActionsDoneSelfCount = Reports.Sum(x => x.ActionsReport.DocActionsDoneSelfCount);
            ActionsReport.DocActionsDoneSubstituteCount = Reports.Sum(x => x.ActionsReport.DocActionsDoneSubstituteCount);
            // The shares come from the summed counts, not from averaging each person's percentage.
            // For example, 3 closed personally and 1 by a substitute give 0.75 and 0.25, which the
            // P0 format shows as whole percents. The zero check avoids 0/0, which for doubles
            // would give NaN.
            if (ActionsReport.DocActionsDoneSelfCount + ActionsReport.DocActionsDoneSubstituteCount == 0)
            {
                ActionsReport.DocActionsDoneSelf = 0;
                ActionsReport.DocActionsDoneSubstitute = 0;
            }
            else
            {
                ActionsReport.DocActionsDoneSelf = (double)ActionsReport.DocActionsDoneSelfCount / (ActionsReport.DocActionsDoneSelfCount + ActionsReport.DocActionsDoneSubstituteCount);
                ActionsReport.DocActionsDoneSubstitute = (double)ActionsReport.DocActionsDoneSubstituteCount / (ActionsReport.DocActionsDoneSelfCount + ActionsReport.DocActionsDoneSubstituteCount);
            }

            // This is a plain mean of the per-person averages, so each person weighs the same
            // however many actions they closed. For example, averages of 2.0 and 4.0 give 3.0 even
            // if the first person closed ten actions and the second one; a person with no closed
            // actions adds 0 and lowers the mean.
            ActionsReport.DocActionsMeanProcessingTimeSelf = Reports.Sum(x => x.ActionsReport.DocActionsMeanProcessingTimeSelf) / Reports.Count();
            ActionsReport.DocActionsMeanProcessingTimeSubstitute = Reports.Sum(x => x.ActionsReport.DocActionsMeanProcessingTimeSubstitute) / Reports.Count();
            #endregion

            #region Рассмотрения
            // The same reuse-or-create rule as for actions applies; every report must have a
            // ratifications section.
            if (RatificationsReport == null)
                RatificationsReport = new RatificationsDisciplineReport();

            RatificationsReport.RatProcessesTotal = Reports.Sum(x => x.RatificationsReport.RatProcessesTotal);
            RatificationsReport.RatProcessesTotalExpired = Reports.Sum(x => x.RatificationsReport.RatProcessesTotalExpired);

            RatificationsReport.RatProcessesNotDone = Reports.Sum(x => x.RatificationsReport.RatProcessesNotDone);
            RatificationsReport.RatProcessesNotDoneExpired = Reports.Sum(x => x.RatificationsReport.RatProcessesNotDoneExpired);

            RatificationsReport.RatProcessesDone = Reports.Sum(x => x.RatificationsReport.RatProcessesDone);
            RatificationsReport.RatProcessesDoneExpired = Reports.Sum(x => x.RatificationsReport.RatProcessesDoneExpired);

            // This is averaged per person in the same way as the action processing times above.
            RatificationsReport.RatProcessesMeanProcessingTime = Reports.Sum(x => x.RatificationsReport.RatProcessesMeanProcessingTime) / Reports.Count();

            RatificationsReport.RatProcessesRespCountByPeriod = Reports.Sum(s => s.RatificationsReport.RatProcessesRespCountByPeriod);
            #endregion

            #region Проекты задач
            // Every report must have a tasks section, or the sums below throw.
            if (TasksReport == null)
                TasksReport = new TasksDisciplineReport();

            TasksReport.TasksTotal = Reports.Sum(x => x.TasksReport.TasksTotal);
            TasksReport.TasksTotalExpired = Reports.Sum(x => x.TasksReport.TasksTotalExpired);

            TasksReport.TasksNotDone = Reports.Sum(x => x.TasksReport.TasksNotDone);
            TasksReport.TasksNotDoneExpired = Reports.Sum(x => x.TasksReport.TasksNotDoneExpired);

            TasksReport.TasksDone = Reports.Sum(x => x.TasksReport.TasksDone);
            TasksReport.TasksDoneExpired = Reports.Sum(x => x.TasksReport.TasksDoneExpired);

            // This is the last value that QrString includes.
            TasksReport.TasksEntrusted = Reports.Sum(x => x.TasksReport.TasksEntrusted);
            #endregion

            // Unlike the other sections, a report without a contracts section is tolerated, and
            // its counts are taken as zero.
            if (ContractsReport == null)
                ContractsReport = new ContractsDisciplineReport();

            // For example, reports with 2, none and 5 give a total of 7.
            ContractsReport.DocContractRespCountByPeriodTotal = Reports.Sum(s => s.ContractsReport?.DocContractRespCountByPeriodTotal ?? 0);
            ContractsReport.DocContractAuthorCountByPeriodTotal = Reports.Sum(s => s.ContractsReport?.DocContractAuthorCountByPeriodTotal ?? 0);
        }
        #endregion
    }
}
