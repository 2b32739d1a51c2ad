/*
 * Database entity for a process with its unit and three related collections, plus explicit casts
 * to and from AsppTechProcess that copy the scalar fields only. Neither cast carries the
 * collections or the Unit navigation object, and both throw when the source reference is null.
 */
#nullable disable

using Pelrinor.Sphere.Api.Data.Aspp;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AsppProcesses
    {
        /// <summary>
        /// Each collection starts as an empty HashSet, so objects built here or by the second cast
        /// can be added to without a null check.
        /// </summary>
        public AsppProcesses()
        {
            AsppDocCustomMaterials = new HashSet<AsppDocCustomMaterials>();
            AsppDocProcesses = new HashSet<AsppDocProcesses>();
            AsppProcessMaterials = new HashSet<AsppProcessMaterials>();
        }

        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool Customizable { get; set; }
        public int UnitId { get; set; }

        /// <summary>
        /// NotMapped keeps UnitCount out of the database, so it is lost on save and null after a
        /// load; only the casts below carry it.
        /// </summary>
        [NotMapped]
        public double? UnitCount { get; set; }

        public virtual AsppUnits Unit { get; set; }
        public virtual ICollection<AsppDocCustomMaterials> AsppDocCustomMaterials { get; set; }
        public virtual ICollection<AsppDocProcesses> AsppDocProcesses { get; set; }
        public virtual ICollection<AsppProcessMaterials> AsppProcessMaterials { get; set; }

        /// <summary>
        /// The resulting AsppUnit carries only the Id; its Code and Name stay unset even when the
        /// Unit navigation is loaded.
        /// </summary>
        public static explicit operator AsppTechProcess(AsppProcesses process)
        {
            return new AsppTechProcess
            {
                Id = process.Id,
                Code = process.Code,
                Name = process.Name,
                Customizable = process.Customizable,
                Unit = new AsppUnit { Id = process.UnitId },
                UnitCount = process.UnitCount
            };
        }

        /// <summary>
        /// process.Unit has to be non-null, since its Id becomes UnitId.
        /// </summary>
        public static explicit operator AsppProcesses(AsppTechProcess process)
        {
            return new AsppProcesses
            {
                Id = process.Id,
                Code = process.Code,
                Name = process.Name,
                Customizable = process.Customizable,
                UnitCount = process.UnitCount,
                UnitId = process.Unit.Id
            };
        }
    }
}
