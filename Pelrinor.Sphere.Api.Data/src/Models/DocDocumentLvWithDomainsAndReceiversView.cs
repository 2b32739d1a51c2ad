/*
 * Row shape for the document list that carries document columns, the columns of one version under
 * a Vers prefix, a Guid array of domains and receiver data. Every value-type property is nullable,
 * so any column can come back null. The columns up to VersPreparerUid match
 * DocDocumentLvWithDomainsView by name and type. This class adds the receiver fields and has no
 * RatState.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// ПРедставление для списка документов (расширение DOCUMENTLISTDOC с доменом) с добавлением данных реципиента
    /// </summary>
    public partial class DocDocumentLvWithDomainsAndReceiversView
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
        public long? ActionTotal { get; set; }
        public long? ActionRead { get; set; }
        public long? ActionDone { get; set; }
        public int? SubtypeId { get; set; }
        public int? KindId { get; set; }
        public string Displaytxt { get; set; }
        public string VersPublisherTxt { get; set; }
        public Guid? VersPublisherUid { get; set; }
        /// <summary>
        /// Domains is an array, not a collection, and with nullable checks disabled it may be null
        /// as well as empty, so check both before iterating.
        /// </summary>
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
        /// DateReceive and NumberReceive are strings here, while DocLetterReceiveMark keeps
        /// DateReceive as DateTime?, so parse the date before comparing or sorting by it.
        /// </summary>
        public string DateReceive { get; set; }
        public string NumberReceive { get; set; }
        public string BsoNum { get; set; }
        /// <summary>
        /// The three receiver identifiers are strings, unlike the Guid? sender identifiers above,
        /// so comparing them with a Guid needs a parse or ToString.
        /// </summary>
        public string ReceiverOrganizationUid { get; set; }
        public string ReceiverUnitUid { get; set; }
        public string ReceiverEmployeeUid { get; set; }
    }
}
