using Pelrinor.Sphere.Api.Data.DataExtensions;
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    ///  Связь объектов с файлами
    /// </summary>
    public partial class AppObjectFile
    {
        /// <summary>
        ///  Uid связанного объекта
        /// </summary>
        public Guid? ObjectUid { get; set; }
        /// <summary>
        ///  Uid связанного файла
        /// </summary>
        public Guid? FileUid { get; set; }
        /// <summary>
        /// Time the link was created; the author is optional.
        /// </summary>
        public DateTime DateCreate { get; set; }
        public int Id { get; set; }
        public Guid? AuthorUid { get; set; }
        /// <summary>
        ///  Целочисленный Id типа объекта
        /// </summary>
        public AppObjectTypes? ObjectTypeId { get; set; }
        /// <summary>
        ///  Целочисленный Id типа файла
        /// </summary>
        public AppFileTypes? FileTypeId { get; set; }
        public int? CreatedByMap { get; set; }
        /// <summary>
        ///  Uid организации автора
        /// </summary>
        public Guid? OrganizationUid { get; set; }
    }
}
