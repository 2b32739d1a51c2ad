/*
 * Row shape for the document list with domains: document columns, version columns with a Vers
 * prefix, list counters, and letter sender and preparer fields. All value types are nullable, so a
 * row can carry null in any column. DocDocumentLvWithDomainsAndReceiversView repeats every column
 * here except RatState, so the two classes share one column list up to VersPreparerUid.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Представление для списка документов DOCDOCUMENT с доменом
    /// </summary>
    public partial class DocDocumentLvWithDomainsView
    {
        public int? Id { get; set; }
        public Guid? Uid { get; set; }
        public int? StateId { get; set; }
        public DateTime? DateCreate { get; set; }
        public string Comment { get; set; }
        public Guid? AuthorUid { get; set; }
        public int? ActualVersionId { get; set; }
        public string Name { get; set; }
        public bool? IsReady { get; set; }
        public int? TypeId { get; set; }
        public int? VersId { get; set; }
        public Guid? VersUid { get; set; }
        public DateTime? VersDateCreate { get; set; }
        public DateTime? VersDateBegin { get; set; }
        public DateTime? VersDateEnd { get; set; }
        public Guid? VersAuthorUid { get; set; }
        public int? VersStateId { get; set; }
        public string VersComment { get; set; }
        public bool? VersIsReady { get; set; }
        public DateTime? VersDatePublished { get; set; }
        public string ExtProperties { get; set; }
        /// <summary>
        /// ActionTotal, ActionRead and ActionDone are 64-bit, unlike the int identifiers, so an
        /// explicit cast is needed to put them into an int.
        /// </summary>
        public long? ActionTotal { get; set; }
        public long? ActionRead { get; set; }
        public long? ActionDone { get; set; }
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        public string Displaytxt { get; set; }
        public string VersPublisherTxt { get; set; }
        public Guid? VersPublisherUid { get; set; }
        public Guid[] Domains { get; set; }
        public int? VersLetterDirection { get; set; }
        public DateTime? VersDateSend { get; set; }
        public Guid? VersSenderOrganizationUid { get; set; }
        public string VersNumberSend { get; set; }
        public string VersTempNumberSend { get; set; }
        public string VersSenderEmployee { get; set; }
        public Guid? VersSenderUnitUid { get; set; }
        public Guid? VersSenderEmployeeUid { get; set; }
        public string VersPreparer { get; set; }
        public string VersPreparerName { get; set; }
        public Guid? VersPreparerUid { get; set; }
        /// <summary>
        /// RatState is a nullable int that only this list shape carries; the receivers variant has
        /// no such column.
        /// </summary>
        public int? RatState { get; set; }
    }
}
