using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Примечание к разделу
/// </summary> 
public class AdmBookAdmonitionDecision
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
    ///     Guid записи примечания
    /// </summary>
    public Guid DecisionUid { get; set; }

    /// <summary>
    ///     Guid записи раздела в таблице
    /// </summary>
    public Guid? AdmonitionUid { get; set; }

    /// <summary>
    ///     Guid записи автора
    /// </summary>
    public Guid? AuthorUid { get; set; }

    /// <summary>
    ///     Дата сохранения
    /// </summary>
    public DateTime? DatePublish { get; set; }

    /// <summary>
    ///     Текстовая запись
    /// </summary>
    public string DecisionTxt { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AdmBookAdmonitionDecision()
    {
    }

    #endregion
}
