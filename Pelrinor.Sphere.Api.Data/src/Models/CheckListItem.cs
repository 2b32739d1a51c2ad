/*
 * One checklist entry; BeginDate cannot be null and defaults to DateTime.MinValue, while EndDate
 * may stay null.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class CheckListItem
    {
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public bool IsCompleted { get; set; }
        public string Author { get; set; }
        public string Acceptor { get; set; }
        public DateTime BeginDate { get; set; }
        public DateTime? EndDate { get; set; }
    }
}
