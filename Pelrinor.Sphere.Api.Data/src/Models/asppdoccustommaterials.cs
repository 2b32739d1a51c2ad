#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Потребность в матириалах наряда (рассчитанные в/на основе вычисления)
    /// </summary>
    public partial class AsppDocCustomMaterials
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public int DocId { get; set; }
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
        /// Stored totals for one document, process and material.
        /// </summary>
        public virtual AsppDocs Doc { get; set; }
        /// <summary>
        /// MaterialUnitCount is in the material's own unit.
        /// </summary>
        public virtual AsppMaterials Material { get; set; }
        /// <summary>
        /// Process the material amount belongs to.
        /// </summary>
        public virtual AsppProcesses Process { get; set; }
    }
}
