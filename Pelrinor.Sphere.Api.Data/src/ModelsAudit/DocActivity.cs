using System.ComponentModel.DataAnnotations.Schema;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.ModelsAudit;

/// <summary>
/// Таблица для аудита активности по документу
/// </summary>
public class DocActivity
{
    /// <summary>
    /// ФИО
    /// </summary>
    [NotMapped]
    public string UserName { get; set; }

    /// <summary>
    /// БД-Id записи активности
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Тип 
    /// </summary>
    public int ActionType { get; set; }

    /// <summary>
    /// id записи документа
    /// </summary>
    public int DocId { get; set; }

    /// <summary>
    /// Дата действия
    /// </summary>
    public DateTime DateAdd { get; set; }

    /// <summary>
    /// id пользователя, который выполнил действие
    /// </summary>
    public Guid UserUid { get; set; }

    /// <summary>
    /// Действие
    /// </summary>
    public string ActionName { get; set; }

    /// <summary>
    /// Документ
    /// </summary>
    public string Name { get; set; }
}
