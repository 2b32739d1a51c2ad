namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports
{
    /// <summary>
    /// Members carry no explicit values, so they number from 0 in declaration order; inserting or
    /// reordering a member shifts every later value, including any value already stored.
    /// </summary>
    public enum ReportTypesEnum
    {
        /// <summary>
        /// Лист согласования
        /// </summary>
        ЛистСогласования,

        /// <summary>
        /// Лист согласования договора
        /// </summary>
        ЛистСогласованияДоговор,

        /// <summary>
        /// Поручения по документу
        /// </summary>
        ПорученияПоДокументу,

        /// <summary>
        /// Отчёт по исполнительской дисциплине
        /// </summary>
        ОтчётПоИсполнительскойДисциплине,

        /// <summary>
        /// Замечания
        /// </summary>
        Замечания,
        
        /// <summary>
        /// Краткий отчёт по исполнительской дисциплине
        /// </summary>
        КраткийОтчётПоИсполнительскойДисциплине,

        /// <summary>
        /// Выгрузка нумераторов
        /// </summary>
        ВыгрузкаНумераторов
    }
}
