/*
 * Plain data carriers for Aspp orders, the technology documents made for them, and the processes,
 * components, materials and units those documents use; they hold no logic. A document refers to
 * its order and lists its processes and components. Each process and component lists its
 * materials, and materials, processes and components each carry a unit and an optional count.
 * AsppReportQueries builds orders, documents, materials and units from database entities by
 * explicit casts.
 */
namespace Pelrinor.Sphere.Api.Data.Aspp
{
    /// <summary>
    /// Заказ
    /// </summary>
    public class AsppOrder
    {
        public int Id { get; set; }
        public string Number { get; set; }
    }

    /// <summary>
    /// Документ к технологии на заказ
    /// </summary>
    public class AsppDocument
    {
        public int Id { get; set; }
        public string Number { get; set; }
        public AsppOrder Order { get; set; }
        /// <summary>
        /// Report periods count a document by this date in whole days, with the end day included: a
        /// period ending 5 March takes documents created before midnight starting 6 March.
        /// </summary>
        public DateTime DateCreate { get; set; }
        public IEnumerable<AsppTechProcess> Processes { get; set; }
        public IEnumerable<AsppComponent> Components { get; set; }
    }

    /// <summary>
    /// Единица измерения
    /// </summary>
    public class AsppUnit
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Материал
    /// </summary>
    public class AsppMaterial
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public AsppUnit Unit { get; set; }
        public double? UnitCount { get; set; }
        public string RegulationDoc { get; set; }
    }

    /// <summary>
    /// Техпроцесс
    /// </summary>
    public class AsppTechProcess
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// When set, the report queries take the materials the document stored for this process
        /// instead of the process's own Materials.
        /// </summary>
        public bool Customizable { get; set; }
        public AsppUnit Unit { get; set; }
        public double? UnitCount { get; set; }
        public IEnumerable<AsppMaterial> Materials { get; set; }
        public bool Expanded { get; set; }
    }

    /// <summary>
    /// Компонент
    /// </summary>
    public class AsppComponent
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public AsppUnit Unit { get; set; }
        public double? UnitCount { get; set; }
        public IEnumerable<AsppMaterial> Materials { get; set; }
    }
}
