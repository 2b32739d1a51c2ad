namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Параметры фильтрации
    /// </summary>
    public class OrgUnitFilterArgs
    {
        /// <summary>
        /// Верхний уровень
        /// </summary>
        /// <remarks>Если null - выбираются узлы любого уровня</remarks>
        public bool? IsTop { get; set; }

        /// <summary>
        /// Является командой
        /// </summary>
        public bool? IsTeam { get; set; }

        /// <summary>
        /// Является должностью
        /// </summary>
        public bool? IsJob { get; set; }

        /// <summary>
        /// Строка поиска
        /// </summary>
        public string Search { get; set; }

        /// <summary>
        /// Смщение выборки
        /// </summary>
        public int Offset { get; set; } = 0;

        /// <summary>
        /// Размер выборки
        /// </summary>
        public int Limit { get; set; }
    }
}
