/*
 * Each mark holds a number, a date, a department and a receiver name, with LetterU and DepartmentU
 * references. LetterUid cannot be null and holds Guid.Empty when it is never set.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Регистрация входящего письма
    /// </summary>
    public partial class DocLetterReceiveMark
    {
        public int Id { get; set; }
        public Guid? Uid { get; set; }
        public Guid LetterUid { get; set; }
        public string NumberReceive { get; set; }
        public DateTime? DateReceive { get; set; }
        public Guid? DepartmentUid { get; set; }
        public string ReceiverName { get; set; }

        public virtual DocDepartment DepartmentU { get; set; }
        public virtual DocLetter LetterU { get; set; }
    }
}
