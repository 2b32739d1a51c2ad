using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Сообщения и записи журнала работы пользователей 
    /// </summary>
    public partial class AppActivity
    {
        /// <summary>
        /// Идентификатор
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Название (отправитель)
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Текст сообщения 
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Тип сообщения из справочника app_activ_type 
        /// </summary>
        public int? ActivId { get; set; }
        /// <summary>
        /// Uid объекта проекта документации
        /// </summary>
        public Guid? ProUid { get; set; }
        /// <summary>
        /// Дата регистрации
        /// </summary>
        public DateTime Datesaved { get; set; }
        /// <summary>
        /// Идентификатор отправителя (может быть пустым)
        /// </summary>
        public Guid UserUid { get; set; }
        /// <summary>
        /// Тип записи (ActivType.Event или ActivType.UserMsg)
        /// </summary>
        public int TypeId { get; set; }
        /// <summary>
        /// Признак того, что сообщение получено получателем
        /// </summary>
        public int IsActive { get; set; }
        /// <summary>
        /// Uid объекта сторонней системы
        /// </summary>
        public Guid? ObjectUid { get; set; }
    }
}
