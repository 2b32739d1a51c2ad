using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Справочник меток
/// </summary> 
public class AppListTag
{
    /// <summary>
    ///     ФИО
    /// </summary>
    [NotMapped]
    public string OwnerName { get; set; }
    /// <summary>
    ///     БД-Id записи .
    /// </summary>
    public int Id { get; set; }
    /// <summary>
    ///     Guid записи пользователя
    /// </summary>
    public Guid? OwnerUid { get; set; }
    /// <summary>
    ///     Порядковый порядок отображения тега в панели
    /// </summary>
    public int? ShowOrder { get; set; }
    /// <summary>
    ///     Наименование тега
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    ///     Guid записи тега
    /// </summary>
    public Guid? Uid { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AppListTag()
    {
    }

    #endregion
}
