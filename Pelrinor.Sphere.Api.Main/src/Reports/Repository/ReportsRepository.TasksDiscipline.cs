/*
 * Builds a task-discipline summary for one person over a period: one joined query loads distinct
 * task/assignment rows where the person is the resource or the initiator, and the rows are then
 * counted in memory into the report. Rows with no initiator, or whose resource equals the
 * initiator, feed every total except TasksEntrusted, which counts rows whose initiator differs
 * from the resource. Any exception is logged and turns into a null result.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelrinor.Sphere.Api.Data;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.Reports;
using Pelrinor.Sphere.Api.Data.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Pelrinor.Sphere.Api.Main.Services.Reports.Repository
{
    public partial class ReportsRepository
    {
        public async Task<TasksDisciplineReport> GetTasksDisciplineReportData(Guid responsibleUid, Period period, CancellationToken ct)
        {
            try
            {
                // Only these three task types are kept; the list goes to the database as an IN
                // filter through Contains.
                var taskTypes = new[]
                {
                    (int?)ProTaskType.Task,
                    (int?)ProTaskType.UrgentTask,
                    (int?)ProTaskType.VerbalOrder,
                };
                // Tasks in Operational status are excluded by the StatusId inequality below.
                int? taskStatus = (int?)ProTaskStatus.Operational;

                // The join yields one row per matching resource row, and Distinct merges only rows
                // equal in all five projected fields, so a task with two different matching
                // assignments is counted twice. Both period bounds are inclusive.
                var tasksQuery = _sphereContext.ProTask
                    .AsNoTracking()
                    .Join(_sphereContext.ProTaskResource.AsNoTracking(), tasks => tasks.Id, resources => resources.TaskId,
                        (tasks, resources) => new { tasks, resources })
                    .Where(tasks => (tasks.resources.ResourceUid == responsibleUid ||
                                    tasks.resources.InitiatorUid == responsibleUid) &&
                                    tasks.tasks.BaseDateBegin >= period.Start &&
                                    tasks.tasks.BaseDateBegin <= period.End &&
                                    taskTypes.Contains(tasks.tasks.TypeId) && tasks.tasks.StatusId != taskStatus)
                    .Select(tasks => new
                    {
                        TaskId = tasks.tasks.Id,
                        BaseDateEnd = tasks.tasks.BaseDateEnd.HasValue ? (DateTime?)tasks.tasks.BaseDateEnd.Value : null,
                        FactDateEnd = tasks.tasks.FactDateEnd.HasValue ? (DateTime?)tasks.tasks.FactDateEnd.Value : null,
                        ResourceUid = tasks.resources.ResourceUid,
                        InitiatorUid = tasks.resources.InitiatorUid,
                    })
                    .Distinct();


                // Materialised once; every count below runs over this array in memory.
                var tasks = await tasksQuery.ToArrayAsync(ct);


                // Comparisons with a null date are false, so a task without BaseDateEnd is never
                // expired. For example, BaseDateEnd yesterday and FactDateEnd null counts in
                // TasksNotDone, TasksNotDoneExpired and TasksTotalExpired.
                var report = new TasksDisciplineReport
                {
                    TasksTotal = tasks.Where(task => !task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid).Count(),
                    TasksTotalExpired = tasks.Where(task => task.BaseDateEnd < DateTime.UtcNow && (!task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid)).Count(),
                    TasksNotDone = tasks.Where(task => task.FactDateEnd == null && (!task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid)).Count(),
                    TasksNotDoneExpired = tasks.Where(task => task.FactDateEnd == null && task.BaseDateEnd < DateTime.UtcNow && (!task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid)).Count(),
                    TasksDone = tasks.Where(task => task.FactDateEnd != null && (!task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid)).Count(),
                    TasksDoneExpired = tasks.Where(task => task.FactDateEnd > task.BaseDateEnd && (!task.InitiatorUid.HasValue || task.ResourceUid == task.InitiatorUid)).Count(),
                    TasksEntrusted = tasks.Where(task => task.InitiatorUid.HasValue && task.ResourceUid != task.InitiatorUid).Count(),
                };

                return report;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "");
                // Callers get null on any failure, including cancellation through ct.
                return null;
            }
        }
    }
}
