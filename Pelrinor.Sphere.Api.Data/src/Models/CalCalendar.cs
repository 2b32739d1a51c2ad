/*
 * Describes a named calendar with a comment, and holds its role links and events as navigation
 * collections.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CalCalendar
    {
        /// <summary>
        /// Both collections start as empty HashSets, so a new calendar can take roles and events
        /// before anything is loaded or saved.
        /// </summary>
        public CalCalendar()
        {
            CalCalendarRole = new HashSet<CalCalendarRole>();
            CalEvent = new HashSet<CalEvent>();
        }

        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Название календаря
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }

        public virtual ICollection<CalCalendarRole> CalCalendarRole { get; set; }
        public virtual ICollection<CalEvent> CalEvent { get; set; }
    }
}
