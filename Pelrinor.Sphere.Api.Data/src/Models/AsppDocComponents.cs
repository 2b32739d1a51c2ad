#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Таблица привязки выбранных компонентов в наряде--это стандарт
    /// </summary>
    public partial class AsppDocComponents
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
        /// Идентификатор компонента
        /// </summary>
        public int ComponentId { get; set; }
        /// <summary>
        /// Объём работ (для предварительного расчёта материалов)
        /// </summary>
        public double ComponentUnitCount { get; set; }

        /// <summary>
        /// ComponentUnitCount is measured in the component's unit.
        /// </summary>
        public virtual AsppComponents Component { get; set; }
        /// <summary>
        /// One row per selected component of a document.
        /// </summary>
        public virtual AsppDocs Doc { get; set; }
    }
}
