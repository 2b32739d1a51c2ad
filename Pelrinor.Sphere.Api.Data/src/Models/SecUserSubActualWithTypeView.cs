namespace Pelrinor.Sphere.Api.Data.Models
{
    //Список замещений со всеми данными Актуальные
    public class SecUserSubActualWithTypeView
    {
        //Id
        public int? Id { get; set; }
        //Ссылка на пользователя(Главный)
        public Guid? MainUid { get; set; }
        public string? MainName { get; set; }
        //Ссылка на пользователя(Заменяющий)
        public Guid? SubUid { get; set; }
        public string? SubName { get; set; }
        //Дата начала
        public DateTime? DateBegin { get; set; }
        //Дата окончания
        public DateTime? DateEnd { get; set; }
        public bool? IsActive { get; set; }
        //Тип замещения
        public int? TypeId { get; set; }
        /// <summary>
        /// Filtering on IsActual alone ignores TypeId; join both when the kind of substitution
        /// matters.
        /// </summary>
        public bool? IsActual { get; set; }
        public int? MainId { get; set; }
        public int? SubId { get; set; }
        /// <summary>
        /// When and by whom the substitution was added, distinct from the dates it is in force.
        /// </summary>
        public DateTime? DateAdded { get; set; }
        public Guid? AuthorAddUid { get; set; }
        public string? AuthorAddName { get; set; }
        public string? Note { get; set; }
    }
}
