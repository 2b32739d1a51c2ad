/*
 * Describes a folder in a project section that can sit under another folder, which forms a tree
 * through ParentUid, ParentU and InverseParentU. All three navigations are left out of JSON, so a
 * serialized folder carries only its own fields and ids.
 */
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CdaFolder
    {
        public CdaFolder()
        {
            InverseParentU = new HashSet<CdaFolder>();
        }

        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public bool IsArchived { get; set; }
        public Guid AuthorUid { get; set; }
        public int ProjectId { get; set; }
        /// <summary>
        /// A folder whose value here is null has no parent folder.
        /// </summary>
        public Guid? ParentUid { get; set; }
        public int SectionId { get; set; }

        [JsonIgnore]
        public virtual CdaFolder ParentU { get; set; }
        [JsonIgnore]
        public virtual CdaProject Project { get; set; }
        [JsonIgnore]
        public virtual ICollection<CdaFolder> InverseParentU { get; set; }
    }
}
