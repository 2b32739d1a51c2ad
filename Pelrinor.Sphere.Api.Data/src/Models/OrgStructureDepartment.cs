/*
 * Lists a department by name and code with an optional ParentId.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

public class OrgStructureDepartment
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? ParentId { get; set; }

    public string Code { get; set; }
}
