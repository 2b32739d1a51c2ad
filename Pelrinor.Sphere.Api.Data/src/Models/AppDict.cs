#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Справочники общих типов
    /// </summary>
    public partial class AppDict
    {
        /// <summary>
        /// Идентификатор Id (целочисленный код)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Название группы
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Примечание
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// Код группы типов (app_dict_cat)
        /// </summary>
        public int? CatId { get; set; }
        /// <summary>
        /// Для сортировки при выводе списка
        /// </summary>
        public int ShowOrder { get; set; }
        /// <summary>
        /// Дополнительный параметр
        /// </summary>
        public long? Val { get; set; }
        /// <summary>
        /// Флаг защиты. Если 0, то проверок нет, 1 - редактирование с доп. подтверждением, 2 - редактирование разрешается только разработчику, 
        ///    3 - удаление запрещено со стороны клиента, 4 - запрещено изменение и удаление данной записи со стороны клиента
        /// </summary>
        public int? IsProtect { get; set; }
    }
}
