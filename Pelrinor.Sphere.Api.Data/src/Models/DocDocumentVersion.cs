/*
 * Entity for one document version: dates, state, publishing data, letter sending and preparer
 * fields, and references to the owning document, contracts, letters and actions. The constructor
 * gives both collections empty sets, so a new instance can take children at once. Uid, DateCreate
 * and IsReady are non-nullable, so an unset value becomes Guid.Empty, DateTime.MinValue or false
 * rather than null.
 */
using System;
using System.Collections.Generic;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class DocDocumentVersion
    {
        public DocDocumentVersion()
        {
            DocDocument = new HashSet<DocDocument>();
            DocDocumentVersionAction = new HashSet<DocDocumentVersionAction>();
        }

        public int Id { get; set; }
        public Guid Uid { get; set; }
        public int? DocumentId { get; set; }
        public DateTime DateCreate { get; set; }
        public DateTime? DateBegin { get; set; }
        public DateTime? DateEnd { get; set; }
        public int? StateId { get; set; }
        public string Comment { get; set; }
        public bool IsReady { get; set; }
        public DateTime? DatePublished { get; set; }
        public Guid? AuthorUid { get; set; }
        public string PublisherTxt { get; set; }
        public Guid? PublisherUid { get; set; }
        public int? LetterDirection { get; set; }
        public DateTime? DateSend { get; set; }
        public Guid? SenderOrganizationUid { get; set; }
        public string NumberSend { get; set; }
        public string TempNumberSend { get; set; }
        public string SenderEmployee { get; set; }
        public Guid? SenderUnitUid { get; set; }
        public Guid? SenderEmployeeUid { get; set; }
        public string Preparer { get; set; }
        public string PreparerName { get; set; }
        public Guid? PreparerUid { get; set; }
        public int? HasRat { get; set; }
        public bool? IsTemplate { get; set; }

        public virtual DocDocument Document { get; set; }
        /// <summary>
        /// DocContract and DocLetter are each reachable through two references, one named for Id
        /// and one for Uid. DocLetter in turn holds IdNavigation and UidNavigation that point back
        /// to this class.
        /// </summary>
        public virtual DocContract DocContractIdNavigation { get; set; }
        public virtual DocContract DocContractUidNavigation { get; set; }
        public virtual DocLetter DocLetterIdNavigation { get; set; }
        public virtual DocLetter DocLetterUidNavigation { get; set; }
        /// <summary>
        /// DocDocument is a collection that stands apart from the single Document reference above.
        /// </summary>
        public virtual ICollection<DocDocument> DocDocument { get; set; }
        public virtual ICollection<DocDocumentVersionAction> DocDocumentVersionAction { get; set; }
    }
}
