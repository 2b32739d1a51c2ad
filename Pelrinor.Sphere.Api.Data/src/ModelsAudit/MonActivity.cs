#nullable disable

namespace Pelrinor.Sphere.Api.Data.ModelsAudit;

/// <summary>
/// Мониторинговая таблица для сведения активности пользователя
/// </summary>
public class MonActivity
{
    /// <summary>
    /// БД-id 
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Id пользователя
    /// </summary>
    public Guid? UserUid { get; set; }

    /// <summary>
    /// Дополнительная информация - например ФИО для пользователя или номер для документа
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Название действия которое совершил пользователь
    /// </summary>
    public string ActionName { get; set; }

    /// <summary>
    /// Тип действия из таблицы appobjactiontypes
    /// </summary>
    public string TypeName { get; set; }

    /// <summary>
    /// Комментарий
    /// </summary>
    public string Comment { get; set; }

    /// <summary>
    /// Дата и время действия
    /// </summary>
    public DateTime DateAdd { get; set; }

    /// <summary>
    /// Информация о компьютере и Ip
    /// </summary>
    public string SystemInfo { get; set; }

    /// <summary>
    /// ФИО
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// The name and version of the application that produced the activity record.
    /// </summary>
    public string AppName { get; set; }
    public string AppVersName { get; set; }
}
