using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    ///     Ответственные в справочнике
    /// </summary>
    public partial class AdmBookResponsibles
    {
        /// <summary>
        ///     Uid из documents.document_version
        /// </summary>
        public Guid? ElemUid { get; set; }
        /// <summary>
        ///     Uid ответственного
        /// </summary>
        public Guid? ResponsibleUid { get; set; }
        /// <summary>
        /// Both links are nullable, so a row may exist before either side is assigned.
        /// </summary>
        public int Id { get; set; }
    }
}
