using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Таблица связи разделов БД и тега 
/// </summary> 
public class AppObjectTag
{
    /// <summary>
    ///     ФИО
    /// </summary>
    [NotMapped]
    public string TagName { get; set; }
    /// <summary>
    ///     БД-Id записи
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Guid записи обьекта
    /// </summary>
    public Guid? ObjUid { get; set; }

    /// <summary>
    ///     Guid записи тега
    /// </summary>
    public Guid? TagUid { get; set; }

    /// <summary>
    ///     Дата присваивания тега обьекту
    /// </summary>
    public DateTime? DateAdd { get; set; }

    /// <summary>
    ///     Guid записи пользователя присвоившего тег
    /// </summary>
    public Guid? UserAddUid { get; set; }

    /// <summary>
    ///     Перечень пользователей присвоивших тег
    /// </summary>
    public string UserAddTxt { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AppObjectTag()
    {
    }

    #endregion
}
