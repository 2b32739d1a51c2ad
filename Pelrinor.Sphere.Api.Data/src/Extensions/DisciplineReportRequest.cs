using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Extensions;

/// <summary>
/// Параметры отчета по дисциплине исполнения
/// </summary>
    public class DisciplineReportRequest
    {
        /// <summary>
        /// Both values are stored as given, with no null check or copy.
        /// </summary>
        public DisciplineReportRequest(IEnumerable<Guid> responsibleUids, Period period)
        {
            ResponsibleUids = responsibleUids;
            Period = period;
        }

        /// <summary>
        /// Период отчета
        /// </summary>
        public Period Period { get; set; }

        /// <summary>
        /// Коллекция Guid ответственных в проекте
        /// </summary>
        public IEnumerable<Guid> ResponsibleUids { get; set; }
    }
