/*
 * Order placement procedures as a contiguous run of numbers from 0 to 47, each with a Description
 * caption that cites a point of ПЗ. Zero, Не_выбрано, is the enum default and means nothing
 * chosen. Numbers follow caption order rather than point numbers, so lettered sub-points widen the
 * gap between a sub-point and its value as the list goes on.
 */
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Процедура размещения заказа
    /// </summary>
    public enum ПРЗ_enum
    {
        /// <summary>
        /// Не выбрано
        /// </summary>
        [Description("Не выбрано")]
        Не_выбрано = 0,
        /// <summary>
        /// Values 1 to 5 name individual procedures, each caption pairing the procedure with its ПЗ
        /// point.
        /// </summary>
        [Description("Аукцион п.8 ПЗ ")]
        Аукцион_п_8_ПЗ = 1,
        [Description("Запрос котировок п.9 ПЗ")]
        Запрос_котировок_п_9_ПЗ = 2,
        [Description("Запрос предложений п.10 ПЗ")]
        Запрос_котировок_п_10_ПЗ = 3,
        [Description("Конкурс п.7 ПЗ")]
        Конкурс_п_7_ПЗ = 4,
        [Description("Запрос ценовых предложений п.11.2 ПЗ")]
        Запрос_ценовых_предложений_п_11_2_ПЗ = 5,
        /// <summary>
        /// From here to 45 the captions cite sub-points of point 11.1; here the value is the
        /// sub-point plus 5, so 1 gives 6 and 2 gives 7.
        /// </summary>
        [Description("ЕП пп.  1 п. 11.1.ПЗ")]
        ПЗ_1_п_11_1 = 6,
        [Description("ЕП пп.  2 п. 11.1.ПЗ")]
        ПЗ_2_п_11_1 = 7,
        /// <summary>
        /// Sub-point 3 splits into (а) and (б), taking 8 and 9, which raises the offset to 6 from
        /// sub-point 4 on: 4 gives 10, 21 gives 27.
        /// </summary>
        [Description("ЕП пп.  3(а) п. 11.1.ПЗ")]
        ПЗ_3_а_п_11_1 = 8,
        [Description("ЕП пп.  3(б) п. 11.1.ПЗ")]
        ПЗ_3_б_п_11_1 = 9,
        [Description("ЕП пп.  4 п. 11.1.ПЗ")]
        ПЗ_4_п_11_1 = 10,
        [Description("ЕП пп.  5 п.11.1.ПЗ")]
        ПЗ_5_п_11_1 = 11,
        [Description("ЕП пп.  6 п. 11.1.ПЗ")]
        ПЗ_6_п_11_1 = 12,
        [Description("ЕП пп.  7 п. 11.1.ПЗ")]
        ПЗ_7_п_11_1 = 13,
        [Description("ЕП пп.  8 п. 11.1.ПЗ")]
        ПЗ_8_п_11_1 = 14,
        [Description("ЕП пп.  9 п. 11.1.ПЗ")]
        ПЗ_9_п_11_1 = 15,
        [Description("ЕП пп.  10 п. 11.1.ПЗ")]
        ПЗ_10_п_11_1 = 16,
        [Description("ЕП пп.  11 п. 11.1.ПЗ")]
        ПЗ_11_п_11_1 = 17,
        [Description("ЕП пп.  12 п. 11.1.ПЗ")]
        ПЗ_12_п_11_1 = 18,
        [Description("ЕП пп.  13 п. 11.1.ПЗ")]
        ПЗ_13_п_11_1 = 19,
        [Description("ЕП пп.  14 п. 11.1.ПЗ")]
        ПЗ_14_п_11_1 = 20,
        [Description("ЕП пп.  15 п. 11.1.ПЗ")]
        ПЗ_15_п_11_1 = 21,
        [Description("ЕП пп.  16 п. 11.1.ПЗ")]
        ПЗ_16_п_11_1 = 22,
        [Description("ЕП пп.  17 п. 11.1.ПЗ")]
        ПЗ_17_п_11__1 = 23,
        [Description("ЕП пп.  18 п. 11.1.ПЗ")]
        ПЗ_18_п_1_1_1 = 24,
        [Description("ЕП пп.  19 п. 11.1.ПЗ")]
        ПЗ_19_п_11_1 = 25,
        [Description("ЕП пп.  20 п. 11.1.ПЗ")]
        ПЗ_20_п_11_1 = 26,
        [Description("ЕП пп.  21 п. 11.1.ПЗ")]
        ПЗ_21_п_11_1 = 27,
        /// <summary>
        /// Sub-point 22 splits likewise into 28 and 29, so from 23 the offset is 7: 23 gives 30, 31
        /// gives 38.
        /// </summary>
        [Description("ЕП пп.  22(а) п. 11.1.ПЗ")]
        ПЗ_22_а_п_11_1 = 28,
        [Description("ЕП пп.  22(б) п. 11.1.ПЗ")]
        ПЗ_22_б_п_11_1 = 29,
        [Description("ЕП пп.  23 п. 11.1.ПЗ")]
        ПЗ_23_п_11_1 = 30,
        [Description("ЕП пп.  24 п. 11.1.ПЗ")]
        ПЗ_24_п_11_1 = 31,
        [Description("ЕП пп.  25 п. 11.1.ПЗ")]
        ПЗ_25_п_11_1 = 32,
        [Description("ЕП пп.  26 п. 11.1.ПЗ")]
        ПЗ_26_п_11_1 = 33,
        [Description("ЕП пп.  27 п. 11.1.ПЗ")]
        ПЗ_27_п_11_1 = 34,
        [Description("ЕП пп.  28 п. 11.1.ПЗ")]
        ПЗ_28_п_11_1 = 35,
        [Description("ЕП пп.  29 п. 11.1.ПЗ")]
        ПЗ_29_п_11_1 = 36,
        [Description("ЕП пп.  30 п. 11.1.ПЗ")]
        ПЗ_30_п_11_1 = 37,
        [Description("ЕП пп.  31 п. 11.1.ПЗ")]
        ПЗ_31_п_11_1 = 38,
        /// <summary>
        /// Sub-point 32 splits three ways into 39, 40 and 41, so from 33 the offset is 9: 33 gives
        /// 42, 36 gives 45.
        /// </summary>
        [Description("ЕП пп.  32(а) п. 11.1.ПЗ")]
        ПЗ_32а_п_11_1 = 39,
        [Description("ЕП пп.  32(б) п. 11.1.ПЗ")]
        ПЗ_32б_п_11_1 = 40,
        [Description("ЕП пп.  32(в) п. 11.1.ПЗ")]
        ПЗ_32в_п_11_1 = 41,
        [Description("ЕП пп.  33 п. 11.1.ПЗ")]
        ПЗ_33_п_11_1 = 42,
        [Description("ЕП пп.  34 п. 11.1.ПЗ")]
        ПЗ_34_п_11_1 = 43,
        [Description("ЕП пп.  35 п. 11.1.ПЗ")]
        ПЗ_35_п_11_1 = 44,
        [Description("ЕП пп.  36 п. 11.1.ПЗ")]
        ПЗ_36_п_11_1 = 45,
        /// <summary>
        /// The last two values step on from 45 without gaps; a new procedure appended as 48 leaves
        /// every existing number unchanged.
        /// </summary>
        [Description("п. 1.1.2")]
        П_1_1_2 = 46,
        [Description("Иное")]
        Иное = 47
    }
}
