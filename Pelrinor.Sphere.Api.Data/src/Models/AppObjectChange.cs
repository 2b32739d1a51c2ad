using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// История изменения объекта
    /// </summary>
    public partial class AppObjectChange
    {
        /// <summary>
        /// ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid of the changed object; TableName and Name say where the change happened.
        /// </summary>
        public Guid ObjUid { get; set; }
        /// <summary>
        /// identifier of object
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// changable field
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// old value
        /// </summary>
        public string Oldvalue { get; set; }
        /// <summary>
        /// new value
        /// </summary>
        public string Newvalue { get; set; }
        /// <summary>
        /// Readable name of the changed field, shown instead of the raw column name.
        /// </summary>
        public string Readname { get; set; }
        /// <summary>
        /// old info
        /// </summary>
        public string OldvalueInfo { get; set; }
        /// <summary>
        /// new info
        /// </summary>
        public string NewvalueInfo { get; set; }
        /// <summary>
        /// date-time of
        /// </summary>
        public DateTime Datesave { get; set; }
        /// <summary>
        /// user uid
        /// </summary>
        public Guid Usersaveuid { get; set; }
        /// <summary>
        /// Text about the user who saved the change, kept with the row so it can be shown without a
        /// user lookup.
        /// </summary>
        public string Usersaveinfo { get; set; }
        /// <summary>
        /// Text about the computer the change was saved from.
        /// </summary>
        public string Compsaveinfo { get; set; }
    }
}
