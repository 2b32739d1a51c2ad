/*
 * Document statuses as single bits 1 through 16, one per state.
 */
namespace Pelrinor.Sphere.Api.Data.Enums
{
    public enum Статус_документа_enum
    {
        Отсутствует = 1,
        Предварительный = 2,
        Доступен = 4,
        Заблокирован = 8,
        Удален = 16
    }
}
