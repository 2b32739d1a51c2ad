#nullable disable

namespace Pelrinor.Sphere.Api.Data.ModelsAudit;

/// <summary>
/// Изменения в записи таблицы 
/// </summary>
public class AppObjectChange
{
    /// <summary>
    /// БД-Id записи объекта
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Guid записи объекта
    /// </summary>
    public Guid ObjUid { get; set; }

    /// <summary>
    /// Имя таблицы
    /// </summary>
    public string TableName { get; set; }

    /// <summary>
    /// Имя поля
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Старое значение
    /// </summary>
    public string Oldvalue { get; set; }

    /// <summary>
    /// Новое значение
    /// </summary>
    public string Newvalue { get; set; }

    /// <summary>
    /// Человекочитаемое имя поля
    /// </summary>
    public string Readname { get; set; }

    /// <summary>
    /// Старое - человеко-понятное значение (напр вместо guid - ФИО)
    /// </summary>
    public string OldvalueInfo { get; set; }

    /// <summary>
    /// Новое - человеко-понятное значение (напр вместо guid - ФИО)
    /// </summary>
    public string NewvalueInfo { get; set; }

    /// <summary>
    /// Дата сохранения
    /// </summary>
    public DateTime Datesave { get; set; }

    /// <summary>
    /// Id сохранившего пользователя
    /// </summary>
    public Guid Usersaveuid { get; set; }

    /// <summary>
    /// ФИО сохранившего
    /// </summary>
    public string Usersaveinfo { get; set; }

    /// <summary>
    /// Компьютер с которого было сохранено
    /// </summary>
    public string Compsaveinfo { get; set; }
}
