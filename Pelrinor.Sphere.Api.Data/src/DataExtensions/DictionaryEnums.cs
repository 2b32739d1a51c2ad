/*
 * Maps numeric codes of task types and task states to display labels.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.DataExtensions;

public static class DictionaryEnums
{
    /// <summary>
    /// Keys are single bits that can be combined as flags; the last key is their sum,
    /// 1+2+4+8+16+32+64 = 127.
    /// </summary>
    public static Dictionary<int, string> taskTypeDict = new()
    {
        { 1, "Задача" },
        { 2, "Проект" },
        { 4, "Поручение" },
        { 8, "Событие" },
        { 16, "Заявка" },
        { 32, "Событие календаря" },
        { 64, "Замечание" },
        { 127, "ВСЕ" }
    };

    /// <summary>
    /// Same layout: single bits from 1 through 256, with 511 as their sum.
    /// </summary>
    public static Dictionary<int, string> taskStateDict = new()
    {
        { 1, "Новая" },
        { 2, "На рассмотрении" },
        { 4, "В работу" },
        { 8, "Выполняется" },
        { 16, "Приостановлена" },
        { 32, "На проверке" },
        { 64, "Переделать" },
        { 128, "Закрыта не сделано" },
        { 256, "Закрыта сделано" },
        { 511, "ВСЕ" }
    };
}
