/*
 * Describes a design project with its code, state, site and building details and author, and holds
 * its folders. CdaFolders is not marked JsonIgnore while CdaFolder.Project and InverseParentU are,
 * so a serialized project lists all its loaded folders flat, each without its project or children.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class CdaProject
    {
        public CdaProject()
        {
            CdaFolders = new HashSet<CdaFolder>();
        }

        public int Id { get; set; }
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public int StateId { get; set; }
        public bool IsArchived { get; set; }
        public string GeneralDesignerName { get; set; }
        public string ChiefProjectEngineerName { get; set; }
        public string PlatformName { get; set; }
        public string FacilityName { get; set; }
        public float? TotalArea { get; set; }
        public int? NumberOfFloors { get; set; }
        public Guid AuthorUid { get; set; }
        public string Comment { get; set; }

        public virtual ICollection<CdaFolder> CdaFolders { get; set; }
    }
}
