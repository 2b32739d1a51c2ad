using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

/// <summary>
///     Разделы примечаний к книге замечаний
/// </summary> 
public class AdmBookAdmonition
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
    ///     Guid записи
    /// </summary>
    public Guid AdmonitionUid { get; set; }

    /// <summary>
    ///     Разделы
    /// </summary>
    public string AdmonitionName { get; set; }

    /// <summary>
    ///     Текст раздела
    /// </summary>
    public string AdmonitionTxt { get; set; }

    /// <summary>
    ///     Дата с
    /// </summary>
    public DateTime? DateBegin { get; set; }

    /// <summary>
    ///     Дата по
    /// </summary>
    public DateTime? DateEnd { get; set; }

    /// <summary>
    ///     Guid Id записи изделия
    /// </summary>
    public Guid? ProductUid { get; set; }

    /// <summary>
    ///     Статус Раздела
    /// </summary>
    public int? Status { get; set; }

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

    /// <summary>
    ///     Дата закрытия
    /// </summary>
    public DateTime? DateClosed { get; set; }

    /// <summary>
    ///     Guid закрывшего
    /// </summary>
    public Guid? ClosedBy { get; set; }

    #region №

    /// <summary>
    /// A parameterless constructor is needed for materialization and deserialization.
    /// </summary>
    public AdmBookAdmonition()
    {
    }

    #endregion
}
