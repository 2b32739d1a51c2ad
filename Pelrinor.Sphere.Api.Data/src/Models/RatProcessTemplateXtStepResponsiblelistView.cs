/*
 * Holds one row of responsibles assigned to a step template: display text, order within the step,
 * response limits in days, hours or as a time, and whether the responsible is in work.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    //Представление: Список всех назначенных на должностном шаге ответственных
    public class RatProcessTemplateXtStepResponsiblelistView
    {
        public Guid Uid { get; set; }
        public Guid? StepTemplUid { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public string? DisplayTxt { get; set; }
        public double? SubOrderFlow { get; set; }
        public int? DaysToRespond { get; set; }
        public DateTime? TimeToRespond { get; set; }
        public int? HoursToRespond { get; set; }
        public bool? IsCurrentlyInWork { get; set; }
    }
}
