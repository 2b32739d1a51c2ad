using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Комментарий к разделу
/// </summary> 
public class AdmBookAdmonitionComment
{
    /// <summary>
    ///     ФИО
    /// </summary>
    [NotMapped]
    public string AuthorName { get; set; }

    /// <summary>
    ///     БД-Id записи
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    ///     Guid записи раздела
    /// </summary>
    public Guid? AdmonitionUid { get; set; }

    /// <summary>
    ///     Наименование
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    ///     Дата сохранения
    /// </summary>
    public DateTime? DateSaved { get; set; }

    /// <summary>
    ///     Guid записи автора
    /// </summary>
    public Guid? AuthorUid { get; set; }

    /// <summary>
    ///     Тип отзыва
    /// </summary>
    public int? TypeId { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AdmBookAdmonitionComment()
    {
    }

    #endregion
}
