using System;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class DocContractNomenclatureView
    {
        /// <summary>
        /// Родительский контракт
        /// </summary>
        [JsonIgnore]
        public DocContractView Contract { get; set; }


        /// <summary>
        /// Id
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Uid
        /// </summary>
        public Guid? Uid { get; set; }

        /// <summary>
        /// Uid контракта
        /// </summary>
        public Guid? ContractUid { get; set; }

        /// <summary>
        /// Наименование
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Uid записи кода ОКПД
        /// </summary>
        public Guid? OkpdUid { get; set; }

        /// <summary>
        /// Отображаемый код продукции
        /// </summary>
        public string OkpdCode { get; set; }

        /// <summary>
        /// Статус согласования
        /// </summary>
        public int? ApproveId { get; set; }

        /// <summary>
        /// Id типа ставки НДС
        /// </summary>
        public int? TaxTypeId { get; set; }

        /// <summary>
        /// Сумма
        /// </summary>
        public double? Amount { get; set; }

        /// <summary>
        /// Комментарий
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Соответствие партнёра МСП
        /// </summary>
        public bool? MispOk { get; set; }

        /// <summary>
        /// A missing Id becomes 0 and a missing ContractUid becomes Guid.Empty. OkpdCode is only
        /// for display and is not carried over. The Contract back-reference is not mapped.
        /// </summary>
        public static explicit operator DocContractNomenclature(DocContractNomenclatureView nomenclatureView)
        {
            return new DocContractNomenclature
            {
                Id = nomenclatureView.Id.GetValueOrDefault(),
                Uid = nomenclatureView.Uid,
                ContractUid = nomenclatureView.ContractUid.GetValueOrDefault(),
                Amount = nomenclatureView.Amount,
                ApproveId = nomenclatureView.ApproveId,
                Comment = nomenclatureView.Comment,
                MispOk = nomenclatureView.MispOk,
                Name = nomenclatureView.Name,
                OkpdUid = nomenclatureView.OkpdUid,
                TaxTypeId = nomenclatureView.TaxTypeId,
            };
        }
    }
}
