using System.Collections.Generic;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Справочник сборных компонентов, которым измеряется объём работ
    /// </summary>
    public partial class AsppComponents
    {
        /// <summary>
        /// Collections start empty so navigation code can add to them without null checks.
        /// </summary>
        public AsppComponents()
        {
            AsppComponentMaterials = new HashSet<AsppComponentMaterials>();
            AsppDocComponents = new HashSet<AsppDocComponents>();
        }

        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Short code of the component.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Наименование компонента
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Единица измерения объема работ
        /// </summary>
        public int UnitId { get; set; }

        /// <summary>
        /// Unit in which this component's work volume is measured.
        /// </summary>
        public virtual AsppUnits Unit { get; set; }
        public virtual ICollection<AsppComponentMaterials> AsppComponentMaterials { get; set; }
        public virtual ICollection<AsppDocComponents> AsppDocComponents { get; set; }
    }
}
