using System.Collections.Generic;
using Pelrinor.Sphere.Api.Data.Aspp;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Заказы
    /// </summary>
    public class AsppOrders
    {
        /// <summary>
        /// The collections start as empty sets, so navigation properties are never null on new
        /// entities.
        /// </summary>
        public AsppOrders()
        {
            AsppAuditOrders = new HashSet<AsppAuditOrders>();
            AsppDocs = new HashSet<AsppDocs>();
        }

        /// <summary>
        /// БД-Id заказа
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// Copies only the Id and Number, without the audit records or documents.
        /// </summary>
        public static explicit operator AsppOrder(AsppOrders order)
        {
            return new()
            {
                Id = order.Id,
                Number = order.Number
            };
        }
        
        /// <summary>
        /// Builds a new entity with empty collections from the order's Id and Number.
        /// </summary>
        public static explicit operator AsppOrders(AsppOrder order)
        {
            return new()
            {
                Id = order.Id,
                Number = order.Number
            };
        }
        /// <summary>
        /// Номер
        /// </summary>
        public string Number { get; set; }
        /// <summary>
        /// Перечень записей статусов заказов
        /// </summary>
        public virtual ICollection<AsppAuditOrders> AsppAuditOrders { get; set; }
        /// <summary>
        /// Перечень записей документов к технологии на заказ
        /// </summary>
        public virtual ICollection<AsppDocs> AsppDocs { get; set; }
    }
}
