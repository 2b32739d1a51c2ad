using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

/// <summary>
/// Объект шаблона
/// </summary>
public class JsonTemplate
{
    /// <summary>
    /// Ид
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Глобальный ИД
    /// </summary>
    public Guid Uid { get; set; }

    /// <summary>
    /// Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Тип НСИ НСИ_211
    /// </summary>
    public int? DocType { get; set; }

    /// <summary>
    ///  Подтип НСИ НСИ_212_ИД
    /// </summary>
    public int? DocSubType { get; set; }

    /// <summary>
    /// Текст шаблона (объект, наименование - длинна/тип)
    /// [
    ///   {
    ///     "Name": "Наименование в документе",
    ///     "IsRequired": true / false,
    ///     "ReadOnly": true / false,
    ///     "Type": "String / Integer / Date / List",
    ///     "SubType": "если List то указываем тут",
    ///     "Format": "дата в формате от минцифры",
    ///     "Comment": "Комментарий к полю"
    ///   }
    /// ]
    /// </summary>
    public JsonElement Template { get; set; }

    /// <summary>        
    /// Признак актуальности (удален или нет)
    /// </summary>
    public bool? IsEnabled { get; set; }
}
