/*
 * Stores one typed entry with a comment per Date, and records who added it, by Uid and text name,
 * and when, in UserAddDate.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AppProductionCalendar
    {
        public int Id { get; set; }
        public Guid Uid { get; set; }
        public DateTime Date { get; set; }
        public int TypeId { get; set; }
        public string Comment { get; set; }
        public Guid UserAddUid { get; set; }
        public string UserAddTxt { get; set; }
        public DateTime UserAddDate { get; set; }
    }
}
