using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Этапы выполнения в контракте
    /// </summary>
    public partial class ContractStep
    {
        /// <summary>
        /// Идентификатор в БД
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Идентификатор этапа (Uid)
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Ссылка на контракт (Uid)
        /// </summary>
        public Guid ContractUid { get; set; }
        /// <summary>
        /// Номер по порядку
        /// </summary>
        public int Number { get; set; }
        /// <summary>
        /// Состояние
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// Состояние по оплате
        /// </summary>
        public int PayState { get; set; }
        /// <summary>
        /// Денежное выражение оплаты за этап
        /// </summary>
        public float? Money { get; set; }
        /// <summary>
        /// Состояние оплаты этапа (MoneyState)
        /// </summary>
        public int? MoneyState { get; set; }

        /// <summary>
        /// Contract joined through ContractUid.
        /// </summary>
        public virtual Contract ContractU { get; set; }
    }
}
