/*
 * Record existence check methods numbered 0 to 2; default zero is Внешний_UID.
 */
namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>Методы проверки существования записи.</summary>
    public enum Методы_проверки_существования_записи
    {
        Внешний_UID = 0,
        Имя_или_наименование = 1,
        Все = 2
    }
}
