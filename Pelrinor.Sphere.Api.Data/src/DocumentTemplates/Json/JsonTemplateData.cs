using System;
using System.Text.Json;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

/// <summary>
/// Файл с заполненной информацией по шаблону
/// </summary>
public class JsonTemplateData
{
    /// <summary>
    /// Ид
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Ссылка на шаблон
    /// </summary>
    public int TemplateId { get; set; }

    /// <summary>
    /// Дата создания
    /// </summary>
    public DateTime DateCreate { get; set; }

    /// <summary>
    /// УИД создавшего пользователя
    /// </summary>
    public Guid AuthorUid { get; set; }

    /// <summary>
    /// Файл с версией документа
    /// </summary>
    public Guid? DocumentVersUid { get; set; }

    /// <summary>
    /// Значения шаблона
    /// [
    ///    {
    ///      "Name": "Наименование в документе",
    ///      "Value": "Данные",
    ///      "Invalid": true / false // нет или неверно указали данные
    ///    }
    /// ]
    /// </summary>
    public JsonElement TemplateData { get; set; }
}
