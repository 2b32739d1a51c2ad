/*
 * Order placement procedure types as single bits; values 1 to 16 line up with
 * OrderPlacementProcedureTypeEnum, and 32 has no counterpart there.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Тип Процедуры размещения заказа
    /// </summary>
    public enum Тип_процедуры_размещения_заказа
    {
        [Description("Конкурс")]
        Конкурс = 1,
        [Description("Аукцион")]
        Аукцион = 2,
        [Description("Запрос котировок")]
        Запрос_котировок = 4,
        /// <summary>
        /// Its caption matches RequestForProposal, value 8 in the other enum.
        /// </summary>
        [Description("Запрос предложений")]
        Приглашение_делать_оферты = 8,
        [Description("Закупка у единственного поставщика")]
        Закупка_у_единственного_поставщика = 16,
        [Description("Запрос ценовых предложений")]
        Запрос_ценовых_предложений = 32
    }
}
