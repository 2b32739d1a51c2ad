using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AppObjectListTagView
    {
        /// <summary>
        /// All columns are nullable because this maps a view.
        /// </summary>
        public int? Id { get; set; }
        public Guid? ObjUid { get; set; }
        public Guid? TagUid { get; set; }
        public int? TagId { get; set; }
        /// <summary>
        ///  Наименование тега
        /// </summary>
        public string TagName { get; set; }
        /// <summary>
        ///  Дата добавления
        /// </summary>
        public DateTime? DateAdd { get; set; }
        /// <summary>
        ///  Uid пользователя добавившего тег
        /// </summary>
        public Guid? UserAddUid { get; set; }
        /// <summary>
        /// Text about the user who added the tag, stored alongside the Uid.
        /// </summary>
        public string UserAddTxt { get; set; }
    }
}
