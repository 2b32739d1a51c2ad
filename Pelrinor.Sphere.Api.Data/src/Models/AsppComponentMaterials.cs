#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Список материалов, входящих в компонент
    /// </summary>
    public partial class AsppComponentMaterials
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Идентификатор компонента
        /// </summary>
        public int ComponentId { get; set; }
        /// <summary>
        /// Идентификатор материала 
        /// </summary>
        public int MaterialId { get; set; }
        /// <summary>
        /// Количественное значения материала, входящего в компонент в единицах измерения материала
        /// </summary>
        public double MaterialUnitCount { get; set; }

        /// <summary>
        /// One row per component and material pair.
        /// </summary>
        public virtual AsppComponents Component { get; set; }
        /// <summary>
        /// MaterialUnitCount is per unit of the component, e.g. 2.5 per unit times 4 units gives
        /// 10.
        /// </summary>
        public virtual AsppMaterials Material { get; set; }
    }
}
