namespace Pelrinor.Sphere.Api.Data.Models
{
    //Список замещений Актуальные
    public class SecUserSubActualView
    {
        //Id
        public int? Id { get; set; }
        //Ссылка на пользователя(Главный)
        public Guid? MainUid { get; set; }
        /// <summary>
        /// Display names come from the view beside each Uid, so they reflect the user row at query
        /// time.
        /// </summary>
        public string? MainName { get; set; }
        //Ссылка на пользователя(Заменяющий)
        public Guid? SubUid { get; set; }
        public string? SubName { get; set; }
        //Дата начала
        public DateTime? DateBegin { get; set; }
        //Дата окончания
        public DateTime? DateEnd { get; set; }
        /// <summary>
        /// IsActive and IsActual are separate flags; a row may be active yet outside its date
        /// range.
        /// </summary>
        public bool? IsActive { get; set; }
        public bool? IsActual { get; set; }
        /// <summary>
        /// Int ids of the two users, alongside their Guids, for joining against SecUserB.Id.
        /// </summary>
        public int? MainId { get; set; }
        public int? SubId { get; set; }
    }
}
