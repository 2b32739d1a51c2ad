using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Aspp.Reports
{
    /// <summary>
    /// Отчет по материалу
    /// </summary>
    public class AsppMaterialReport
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
        /// Заказы
        /// </summary>
        public List<AsppMaterialReportOrder> Orders { get; } = new List<AsppMaterialReportOrder>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="material">Материал</param>
        public AsppMaterialReport(AsppMaterial material)
        {
            // The report copies the material's identity and descriptive fields once at
            // construction; later changes to the material do not reach it. Quantities and the
            // order list start empty (UnitCount 0, no orders) and are filled by the caller.
            Id = material.Id;
            Code = material.Code;
            Name = material.Name;
            RegulationDoc = material.RegulationDoc;
            // A material without a unit yields a null UnitName rather than throwing, so consumers
            // must handle a missing unit name.
            UnitName = material.Unit?.Name;
        }
    }

    /// <summary>
    /// Отчет по заказу для отчета по материалу
    /// </summary>
    public class AsppMaterialReportOrder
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
        /// Количество материала
        /// </summary>
        public double MaterialUnitCount { get; set; }

        /// <summary>
        /// Документы
        /// </summary>
        public List<AsppMaterialReportDoc> Documents { get; } = new List<AsppMaterialReportDoc>();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="order">Заказ</param>
        public AsppMaterialReportOrder(AsppOrder order)
        {
            // Only the order's Id and Number are copied; MaterialUnitCount starts at 0 and
            // Documents starts empty until the builder adds them.
            Id = order.Id;
            Number = order.Number;
        }
    }

    /// <summary>
    /// Отчет по техдокументу для отчета по материалу
    /// </summary>
    public class AsppMaterialReportDoc
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; private init; }

        /// <summary>
        /// Обозначение в системе
        /// </summary>
        public string Number { get; private init; }

        /// <summary>
        /// Дата регистрации
        /// </summary>
        public DateTime DateCreate { get; private init; }

        /// <summary>
        /// Количество материала
        /// </summary>
        public double MaterialUnitCount { get; set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="doc">Техдокумент</param>
        public AsppMaterialReportDoc(AsppDocument doc)
        {
            // DateCreate is copied as a value, so the report keeps the registration date in effect
            // when it was built. MaterialUnitCount starts at 0 and is set by the caller.
            Id = doc.Id;
            Number = doc.Number;
            DateCreate = doc.DateCreate;
        }
    }
}
