using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Разделы примечаний к книге замечаний
/// </summary> 
public class AdmBookProduct
{
    /// <summary>
    ///     ФИО
    /// </summary>
    [NotMapped]
    public string AuthorName { get; set; }
    /// <summary>
    ///     Бд id записи
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    ///     Guid записи
    /// </summary>
    public Guid ProductUid { get; set; }
    /// <summary>
    ///     Тип изделия
    /// </summary>
    public int? ProductType { get; set; }
    /// <summary>
    ///     Наименование таблия
    /// </summary>
    public string ProductName { get; set; }
    /// <summary>
    ///     Sign изделия
    /// </summary>
    public string ProductSign { get; set; }
    /// <summary>
    ///     Регулируемая модель Классификатора
    /// </summary>
    public string Displaytxt { get; set; }
    /// <summary>
    ///     Guid записи родителя
    /// </summary>
    public Guid? ParentUid { get; set; }
    /// <summary>
    ///     Тип товара
    /// </summary>
    public string Manufactory { get; set; }
    /// <summary>
    ///     Инфо о связел с разработчиком
    /// </summary>
    public string PhoneNumber { get; set; }
    /// <summary>
    ///     Guid записи автора
    /// </summary>
    public Guid? AuthorUid { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AdmBookProduct()
    {
    }

    #endregion
}
