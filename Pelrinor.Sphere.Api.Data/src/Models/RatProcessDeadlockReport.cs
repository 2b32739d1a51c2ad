/*
 * Holds one report row naming a ratification process with its uid, add date and optional redo
 * date.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessDeadlockReport
    {
        public string RatProcessName { get; set; }

        public DateTime RatProcessDateAdd { get; set; }

        public DateTime? RatProcessDateRedo { get; set; }

        public Guid RatProcessUid { get; set; }
    }
}
