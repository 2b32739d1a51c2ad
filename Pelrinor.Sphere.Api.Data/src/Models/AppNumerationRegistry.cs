using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Выставленные номера в документах
    /// </summary>
    public partial class AppNumerationRegistry
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// BaseUid объекта, которому присвоен номер
        /// </summary>
        public Guid ObjUid { get; set; }
        /// <summary>
        /// Когда документ был зарегистрирован, тогда в этом поле указывается Uid документа из таблицы documents."docs" 
        /// </summary>
        public Guid? DocUid { get; set; }
        /// <summary>
        /// Тип документа из примера выше
        /// </summary>
        public int? Type { get; set; }
        /// <summary>
        /// Подтип документа из примера выше
        /// </summary>
        public int? Subtype { get; set; }
        /// <summary>
        /// Принадлежность документа из примера выше
        /// </summary>
        public int? Kind { get; set; }
        /// <summary>
        /// Имя пользователя, для которого был закреплен документ
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public Guid UserUid { get; set; }
        /// <summary>
        /// Порядковый номер, выставленный в результате работы сервиса
        /// </summary>
        public int? NumberGenerated { get; set; }
        /// <summary>
        /// Результат работы сервиса – генерируемый номер
        /// </summary>
        public string TextNumberGenerated { get; set; }
        /// <summary>
        /// Дата и время выставления номера
        /// </summary>
        public DateTime? DateGenerated { get; set; }
    }
}
