using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class Contract
    {
        /// <summary>
        /// Collection of steps starts empty so steps can be added directly.
        /// </summary>
        public Contract()
        {
            ContractStep = new HashSet<ContractStep>();
        }

        /// <summary>
        /// Идентификатор в БД
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Uid контракта
        /// </summary>
        public Guid Uid { get; set; }
        /// <summary>
        /// Название контракта
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Дата приостановления работ
        /// </summary>
        public DateTime? PauseDate { get; set; }
        /// <summary>
        /// Причина приостановления работ
        /// </summary>
        public string PauseReason { get; set; }
        /// <summary>
        /// Дата прекращения работ
        /// </summary>
        public DateTime? StopDate { get; set; }
        /// <summary>
        /// Причина прекращения работ
        /// </summary>
        public string StopReason { get; set; }
        /// <summary>
        /// Требуется экспертиза
        /// </summary>
        public bool Expertise { get; set; }
        /// <summary>
        /// Изначальная стоимость контракта (с плавающей точкой)
        /// </summary>
        public float? Money { get; set; }
        /// <summary>
        /// Состояния финансов контракта (MoneyState)
        /// </summary>
        public int? MoneyState { get; set; }
        /// <summary>
        /// Комментарий к оплате контракта
        /// </summary>
        public string MoneyComment { get; set; }
        /// <summary>
        /// Прочие комментарии к контракту
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Steps are joined by ContractUid, not by Id.
        /// </summary>
        public virtual ICollection<ContractStep> ContractStep { get; set; }
    }
}
