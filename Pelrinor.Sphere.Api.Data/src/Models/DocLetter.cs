/*
 * Entity for a letter: subject, sending data, numbers, priority, direction, unit and preparer,
 * with references to two users, two document versions, its participants and its receive marks. The
 * constructor fills both collections with empty sets. Uid is nullable here, while participants and
 * receive marks hold a non-nullable LetterUid.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocLetter
    {
        public DocLetter()
        {
            DocLetterParticipant = new HashSet<DocLetterParticipant>();
            DocLetterReceiveMark = new HashSet<DocLetterReceiveMark>();
        }

        public int Id { get; set; }
        public Guid? Uid { get; set; }
        public string Subject { get; set; }
        public DateTime? DateSend { get; set; }
        public Guid? ControlUserUid { get; set; }
        /// <summary>
        /// NumberPages and NumberSend are strings, so numeric sorting or arithmetic on them needs a
        /// parse first.
        /// </summary>
        public string NumberPages { get; set; }
        public string NumberSend { get; set; }
        public Guid? PreparerUserUid { get; set; }
        public string PreparerUserName { get; set; }
        public int? LetterPriority { get; set; }
        public int? LetterDirection { get; set; }
        public string TempNumberSend { get; set; }
        public Guid? UnitUid { get; set; }

        public virtual SecUser ControlUserU { get; set; }
        public virtual DocDocumentVersion IdNavigation { get; set; }
        public virtual SecUser PreparerUserU { get; set; }
        public virtual DocDocumentVersion UidNavigation { get; set; }
        public virtual ICollection<DocLetterParticipant> DocLetterParticipant { get; set; }
        public virtual ICollection<DocLetterReceiveMark> DocLetterReceiveMark { get; set; }
    }
}
