#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Таблица привязки выбранных технологий в документе
    /// </summary>
    public partial class AsppDocProcesses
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
        /// Объём работ
        /// </summary>
        public double ProcessUnitCount { get; set; }

        /// <summary>
        /// One row per process chosen for a document.
        /// </summary>
        public virtual AsppDocs Doc { get; set; }
        /// <summary>
        /// ProcessUnitCount is the work volume for this process in the document.
        /// </summary>
        public virtual AsppProcesses Process { get; set; }
    }
}
