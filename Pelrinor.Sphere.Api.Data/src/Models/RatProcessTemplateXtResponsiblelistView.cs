namespace Pelrinor.Sphere.Api.Data.Models
{
    //Представление: Список всех назначенных на должностном шаге ответственных; На проверку включения
    public class RatProcessTemplateXtResponsiblelistView
    {
        /// <summary>
        /// Uid is the only non-nullable key; every other column may come back null from the view,
        /// so callers must check before use.
        /// </summary>
        public Guid Uid { get; set; }
        public Guid? TemplUid { get; set; }
        public Guid? ResponsibleUid { get; set; }
        public string? DisplayTxt { get; set; }
        public bool? IsNotify { get; set; }
    }
}
