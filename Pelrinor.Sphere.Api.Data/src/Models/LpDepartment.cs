/*
 * Department identified by int Id and by OneSUid, with OneSParentUid naming a parent by Guid, and
 * collections of domains and workplaces.
 */
namespace Pelrinor.Sphere.Api.Data.Models;

public partial class LpDepartment
{
    public int Id { get; set; }

    public Guid OneSUid { get; set; }

    public Guid? OneSParentUid { get; set; }

    public string? Code { get; set; }

    public string? Name { get; set; }
    
    /// <summary>
    /// A single LpPmoListDepartment reference rather than a collection, with no initializer, so it
    /// starts as null.
    /// </summary>
    public virtual LpPmoListDepartment LpPmoListDepartment { get; set; }
    public virtual ICollection<LpDepDomain> LpDepDomain { get; set; } = new HashSet<LpDepDomain>();

    public virtual ICollection<LpWorkplace> LpWorkplace { get; set; } = new HashSet<LpWorkplace>();
}
