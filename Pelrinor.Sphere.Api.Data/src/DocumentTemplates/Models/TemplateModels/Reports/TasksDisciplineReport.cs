/*
 * Holds the project-task counts for one person, with each count paired with its expired variant;
 * the summary's BuildTotal sums every field across people.
 */
namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Раздел отчета об исполнительской дисциплине - проекты задач
    /// </summary>
    public class TasksDisciplineReport
    {
        /// <summary>
        /// Totals are plain integer sums, so an expired count is expected to fall within its
        /// matching count.
        /// </summary>
        [TemplateValue]
        public int TasksTotal { get; set; }
        [TemplateValue]
        public int TasksTotalExpired { get; set; }

        [TemplateValue]
        public int TasksNotDone { get; set; }
        [TemplateValue]
        public int TasksNotDoneExpired { get; set; }

        [TemplateValue]
        public int TasksDone { get; set; }
        [TemplateValue]
        public int TasksDoneExpired { get;set; }

        [TemplateValue]
        public int TasksEntrusted { get;set; }
    }
}
