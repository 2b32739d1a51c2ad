using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Категория справочников
/// </summary> 
public class AppDictCat
{
    /// <summary>
    ///     Справочники
    /// </summary>
    [NotMapped]
    public IEnumerable<AppDict> Dictionaries { get; set; }
    /// <summary>
    ///     Импользуется как БД Id
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Пояснение к назначению категории
    /// </summary>
    public string Comment { get; set; }

    /// <summary>
    ///     Id категории
    /// </summary>
    public int? CatId { get; set; }

    /// <summary>
    ///     Системная запись или нет
    /// </summary>
    public int? IsSystem { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AppDictCat()
    {
    }

    #endregion
}
