/*
 * Carries the same ten fields as AppActivity, with every value type nullable here, and adds
 * Sendername as a text counterpart to UserUid.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AppActivityView
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public string Message { get; set; }
        public int? ActivId { get; set; }
        public Guid? ProUid { get; set; }
        /// <summary>
        /// This is nullable here although AppActivity.Datesaved is not, so readers must handle a
        /// missing date.
        /// </summary>
        public DateTime? Datesaved { get; set; }
        public Guid? UserUid { get; set; }
        public int? TypeId { get; set; }
        public int? IsActive { get; set; }
        public Guid? ObjectUid { get; set; }
        public string Sendername { get; set; }
    }
}
