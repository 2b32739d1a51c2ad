using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    ///  Правила перемещения документов (папка-источник->папка-назначения)
    /// </summary>
    public partial class AppRoutingRules
    {
        /// <summary>
        /// Rules are matched from a source folder to a destination, possibly through a gateway.
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        ///  Uid папки-источника
        /// </summary>
        public Guid? Source { get; set; }
        /// <summary>
        ///  Uid папки-назначения
        /// </summary>
        public Guid? Destination { get; set; }
        /// <summary>
        ///  Uid шлюза
        /// </summary>
        public Guid? Gateway { get; set; }
        /// <summary>
        ///  Порядок составления правил
        /// </summary>
        public int? Order { get; set; }
        /// <summary>
        ///  Тип действия
        /// </summary>
        public int? ActionType { get; set; }
        /// <summary>
        /// Integer mode that controls whether rule matching stops after this rule.
        /// </summary>
        public int? RuleStopMode { get; set; }
        /// <summary>
        ///  JSON параметры
        /// </summary>
        public string ExtProperties { get; set; }
        /// <summary>
        ///  Комментарий
        /// </summary>
        public string Comment { get; set; }
    }
}
