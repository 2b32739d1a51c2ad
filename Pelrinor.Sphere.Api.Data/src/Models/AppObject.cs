using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AppObject
    {
        /// <summary>
        /// No Id column is mapped here; Uid is the only identifier.
        /// </summary>
        public string Name { get; set; }
        public Guid Uid { get; set; }
        /// <summary>
        ///     Дополнительный парамет для связи с внешними системами
        /// </summary>
        public string Skey { get; set; }
    }
}
