using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    ///  Связь объектов с доменами-папками
    /// </summary>
    public partial class AppObjectDomain
    {
        /// <summary>
        /// A link row; both ends are nullable, so a link may be incomplete.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        ///  Uid связанного объекта
        /// </summary>
        public Guid? ObjectUid { get; set; }
        /// <summary>
        ///  Uid домена-папки
        /// </summary>
        public Guid? DomainUid { get; set; }
        /// <summary>
        /// Time the link was created, with the optional author who created it.
        /// </summary>
        public DateTime DateCreate { get; set; }
        public Guid? AuthorUid { get; set; }
    }
}
