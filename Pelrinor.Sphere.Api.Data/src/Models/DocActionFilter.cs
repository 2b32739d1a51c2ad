using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Класс для фильтрации списка поручений
    /// </summary>
    public class DocActionFilter
    {
        /// <summary>
        /// Показывать только выполненные/невыполненные поручения
        /// </summary>
        public bool? IsDone { get; set; }

        /// <summary>
        /// Показывать только готовые/неготовые поручения
        /// </summary>
        public bool? IsReady { get; set; }

        /// <summary>
        /// Диапазон дат создания поручений
        /// </summary>
        /// <remarks>
        /// Null - не важно
        /// </remarks>
        public Period DateBegin { get; set; }

        /// <summary>
        /// Диапазон дат просрочки поручений
        /// </summary>
        /// <remarks>
        /// Null - не важно
        /// </remarks>
        public Period DateEnd { get; set; }

        /// <summary>
        /// Uid сотрудника исполнителя поручения
        /// </summary>
        /// <remarks>
        /// Null - не важно
        /// </remarks>
        public Guid? ResponsibleUid { get; set; }

        /// <summary>
        /// Uid сотрудника инициатора поручения
        /// </summary>
        /// <remarks>
        /// Null - не важно
        /// </remarks>
        public Guid? InitiatorUid { get; set; }

        /// <summary>
        /// Uid сотрудника контролирующего поручение
        /// </summary>
        /// <remarks>
        /// Null - не важно
        /// </remarks>
        public Guid? AcceptorUid { get; set; }

        /// <summary>
        /// Максимальное кол-во результатов
        /// </summary>
        public int Limit { get; set; }

        /// <summary>
        /// Смещение выборки
        /// </summary>
        public int Offset { get; set; }
    }
}
