using Pelrinor.Sphere.Api.Data.DataExtensions;
using System;
using System.Collections.Generic;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Пакет согласования – документ на согласовании. Таблица с историей его согласования (сведениями кто и когда согласовал пакет)
    /// </summary>
    public partial class AppRatificationItem
    {
        /// <summary>
        /// ID (int)
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Тип документа (закрепляется в момент отправки согласующим)
        /// </summary>
        public int? TypeId { get; set; }
        /// <summary>
        /// Uid объекта на согласовании
        /// </summary>
        public Guid ItemUid { get; set; }
        /// <summary>
        /// Ответственный согласовывающий сотрудник
        /// </summary>
        public Guid? UserUid { get; set; }
        /// <summary>
        /// Фактическая дата и время согласования объекта
        /// </summary>
        public DateTime? DateEnd { get; set; }
        /// <summary>
        /// Комментарий на момент согласования
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// Iteration of sending to ratification
        /// </summary>
        public int? IterationNumber { get; set; }
        /// <summary>
        /// Queue number
        /// </summary>
        public int? QueueNumber { get; set; }
        /// <summary>
        /// Resolution about ratification
        /// </summary>
        public int? ResolutionId { get; set; }
        /// <summary>
        /// Resolution was made
        /// </summary>
        public DateTime? DateResolution { get; set; }
    }
}
