using System;
using System.Collections.Generic;
using Pelrinor.Sphere.Api.Data.Aspp;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Таблица с изделиями в маршрутной технологии для АСПП (По идее а б. произошло деление аспп = общая техпроцесса и АСПП)
    /// </summary>
    public class AsppDocs
    {
        /// <summary>
        /// The collections start as empty sets, so navigation properties are never null on new
        /// entities.
        /// </summary>
        public AsppDocs()
        {
            AsppAuditDocuments = new HashSet<AsppAuditDocuments>();
            AsppDocComponents = new HashSet<AsppDocComponents>();
            AsppDocCustomMaterials = new HashSet<AsppDocCustomMaterials>();
            AsppDocProcesses = new HashSet<AsppDocProcesses>();
        }

        /// <summary>
        /// БД-id
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Номер
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// Заказ
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime DateCreate { get; set; }
        
        /// <summary>
        /// Conversion from the domain document to the entity; throws if document.Order is null.
        /// </summary>
        public static explicit operator AsppDocs(AsppDocument document)
        {
            // OrderId and Order.Id are both set from the same order, so they stay consistent.
            return new()
            {
                Id = document.Id,
                Number = document.Number,
                Order = new()
                {
                    Id = document.Order.Id,
                    Number = document.Order.Number
                },
                OrderId = document.Order.Id,
                DateCreate = document.DateCreate
            };
        }

        /// <summary>
        /// Takes the order id from OrderId, and the order number only if the Order navigation is
        /// loaded, otherwise null.
        /// </summary>
        public static explicit operator AsppDocument(AsppDocs document)
        {
            return new()
            {
                Id = document.Id,
                Number = document.Number,
                Order = new()
                {
                    Id = document.OrderId,
                    Number = document.Order?.Number
                },
                DateCreate = document.DateCreate
            };
        }

        /// <summary>
        /// Заказ
        /// </summary>
        public virtual AsppOrders Order { get; set; }
        /// <summary>
        /// Перечень записей документов аудита
        /// </summary>
        public virtual ICollection<AsppAuditDocuments> AsppAuditDocuments { get; set; }
        /// <summary>
        /// Перечень записей компонентов в изделиях
        /// </summary>
        public virtual ICollection<AsppDocComponents> AsppDocComponents { get; set; }
        /// <summary>
        /// Коллекция использованних материалов в аспп не в техпроцессах
        /// </summary>
        public virtual ICollection<AsppDocCustomMaterials> AsppDocCustomMaterials { get; set; }
        /// <summary>
        /// Коллекция использованних процессов в составе компонентов аспп в документах
        /// </summary>
        public virtual ICollection<AsppDocProcesses> AsppDocProcesses { get; set; }
    }
}
