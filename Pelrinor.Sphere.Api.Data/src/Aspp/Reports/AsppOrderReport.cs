using System.Collections.Generic;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Aspp.Reports
{
    /// <summary>
    /// Отчет по заказу
    /// </summary>
    public class AsppOrderReport
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; private init; }

        /// <summary>
        /// Номер заказа
        /// </summary>
        public string Number { get; private init; }

        /// <summary>
        /// Материалы
        /// </summary>
        public List<AsppOrderReportMaterial> Materials { get; } = new List<AsppOrderReportMaterial>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="order">Заказ</param>
        public AsppOrderReport(AsppOrder order)
        {
            // The report keeps only the order's Id and Number; the Materials list starts empty and
            // is filled by whoever builds the report.
            Id = order.Id;
            Number = order.Number;
        }
    }

    /// <summary>
    /// Отчет по материалу для отчета по заказу
    /// </summary>
    public class AsppOrderReportMaterial
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; private init; }

        /// <summary>
        /// Код материала
        /// </summary>
        public string Code { get; private init; }

        /// <summary>
        /// Наименование материала
        /// </summary>
        public string Name { get; private init; }

        /// <summary>
        /// Документ, регламентирующий материал
        /// </summary>
        public string RegulationDoc { get; private init; }

        /// <summary>
        /// Название ед. изм. материала
        /// </summary>
        public string UnitName { get; private init; }

        /// <summary>
        /// Количество
        /// </summary>
        public double UnitCount { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="material">Материал</param>
        public AsppOrderReportMaterial(AsppMaterial material)
        {
            // Descriptive fields are copied once, so this entry does not follow later edits to the
            // material. UnitCount starts at 0 and is set separately, for example summed over the
            // order's documents.
            Id = material.Id;
            Code = material.Code;
            Name = material.Name;
            RegulationDoc = material.RegulationDoc;
            // A material with no unit gives a null UnitName instead of an exception.
            UnitName = material.Unit?.Name;
        }
    }

    /// <summary>
    /// Параметры запроса данных для построения отчета по заказу
    /// </summary>
    public class AsppOrderReportRequest
    {
        /// <summary>
        /// Период
        /// </summary>
        public Period Period { get; set; }

        /// <summary>
        /// Заказ
        /// </summary>
        public AsppOrder Order { get; set; }

        /// <summary>
        /// Техдокумент
        /// </summary>
        public AsppDocument Document { get; set; }

        /// <summary>
        /// Состав
        /// </summary>
        public AsppComponent Component { get; set; }

        /// <summary>
        /// Технологический процесс
        /// </summary>
        public AsppTechProcess Process { get; set; }

        /// <summary>
        /// Материал
        /// </summary>
        public AsppMaterial Material { get; set; }
    }
}
