using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    ///     Типы процедур размещения заказа
    /// </summary>
    public enum OrderPlacementProcedureTypeEnum
    {
        /// <summary>
        ///     Конкурс
        /// </summary>
        [Description("Конкурс")]
        Contest = 1,

        /// <summary>
        ///     Аукцион
        /// </summary>
        [Description("Аукцион")]
        Auction = 2,

        /// <summary>
        ///     Запрос котировок
        /// </summary>
        [Description("Запрос котировок")]
        RequestForQuotations = 4,

        /// <summary>
        ///     Запрос предложений
        /// </summary>
        [Description("Запрос предложений")]
        RequestForProposal = 8,

        /// <summary>
        ///     Закупка у единственного поставщика
        /// </summary>
        [Description("Закупка у единственного поставщика")]
        PurchasingFromSingleSupplier = 16
    }
}
