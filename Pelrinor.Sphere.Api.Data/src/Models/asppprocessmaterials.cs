#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Таблица с расчётом потребности в материалах исходя из указанного объёма работ в наряде
    /// </summary>
    public partial class AsppProcessMaterials
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Идентификатор технологии
        /// </summary>
        public int ProcessId { get; set; }
        /// <summary>
        /// Идентификатор материала
        /// </summary>
        public int MaterialId { get; set; }
        /// <summary>
        /// Количественное значения материала
        /// </summary>
        public double MaterialUnitCount { get; set; }

        /// <summary>
        /// Amount of material for one unit of the process.
        /// </summary>
        public virtual AsppMaterials Material { get; set; }
        /// <summary>
        /// Process these amounts belong to.
        /// </summary>
        public virtual AsppProcesses Process { get; set; }
    }
}
