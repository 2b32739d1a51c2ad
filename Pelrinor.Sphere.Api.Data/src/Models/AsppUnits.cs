/*
 * Database entity for a unit of measure that components, materials and processes refer to, with
 * explicit casts to and from AsppUnit that copy Id, Code and Name both ways. Neither cast carries
 * the related collections; a unit built from AsppUnit starts with three empty sets, and casting a
 * null reference throws.
 */
#nullable disable

using Pelrinor.Sphere.Api.Data.Aspp;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AsppUnits
    {
        public AsppUnits()
        {
            AsppComponents = new HashSet<AsppComponents>();
            AsppMaterials = new HashSet<AsppMaterials>();
            AsppProcesses = new HashSet<AsppProcesses>();
        }

        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }

        public virtual ICollection<AsppComponents> AsppComponents { get; set; }
        public virtual ICollection<AsppMaterials> AsppMaterials { get; set; }
        public virtual ICollection<AsppProcesses> AsppProcesses { get; set; }

        public static explicit operator AsppUnits(AsppUnit unit)
        {
            return new AsppUnits()
            {
                Id = unit.Id,
                Code = unit.Code,
                Name = unit.Name
            };
        }

        public static explicit operator AsppUnit(AsppUnits unit)
        {
            return new AsppUnit()
            {
                Id = unit.Id,
                Code = unit.Code,
                Name = unit.Name
            };
        }
    }
}
