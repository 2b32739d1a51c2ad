/*
 * Combines project data with task and read-mark data in one flat row: most of PmProject's fields,
 * task uids TaskResp and TaskInit, TaskStateResource, codes such as CatId, Num and Code, and the
 * checked user and date. Every property is nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmProjectTaskResponsibleView
{
    public int? Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid? InitiatorUid { get; set; }

    public Guid? ChiefUid { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public DateTime? DateStart { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? CompleteMark { get; set; }

    public Guid? FileRefUid { get; set; }

    public string Customer { get; set; }

    public string FullName { get; set; }

    public string Number { get; set; }

    public Guid? ResponsibleSupportUid { get; set; }

    public string Worth { get; set; }

    public string Rationale { get; set; }

    public int? Archive { get; set; }

    public Guid? ProUid { get; set; }

    public Guid? TaskResp { get; set; }

    public int? ProId { get; set; }

    public int? ProTaskId { get; set; }

    public int? CatId { get; set; }

    public Guid? Refprojectuid { get; set; }

    public int? Num { get; set; }

    public string Code { get; set; }

    public string Refprojectname { get; set; }

    /// <summary>
    /// Both StateId and ProjectStateId exist here, so check which one a query reads before using
    /// either.
    /// </summary>
    public int? StateId { get; set; }

    /// <summary>
    /// CheckedUserUid, DateChecked and Checkedout share names and kinds with PmProjectReadMark's
    /// columns.
    /// </summary>
    public Guid? CheckedUserUid { get; set; }

    public DateTime? DateChecked { get; set; }

    public int? Checkedout { get; set; }

    public int? Deleted { get; set; }

    public int? Importance { get; set; }

    public Guid? OrgUid { get; set; }

    public int? Template { get; set; }

    public bool? IsDone { get; set; }

    public int? TaskStateResource { get; set; }

    public Guid? TaskInit { get; set; }

    public int? ProjectStateId { get; set; }
}
