using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CrmPartnerType
    {
        /// <summary>
        /// Collection of partners starts empty.
        /// </summary>
        public CrmPartnerType()
        {
            CrmPartner = new HashSet<CrmPartner>();
        }

        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Краткое название
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Полное название
        /// </summary>
        public string FullName { get; set; }

        /// <summary>
        /// Partners of this type, linked through OrgTypeId.
        /// </summary>
        public virtual ICollection<CrmPartner> CrmPartner { get; set; }
    }
}
