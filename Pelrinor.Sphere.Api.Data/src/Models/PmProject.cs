/*
 * Describes a project with its people (initiator, chief, responsible and support), dates, status
 * values and descriptive text, and holds its tasks and user rows. Checkedout, Archive, Deleted and
 * Template are nullable ints rather than bools, IsDone is a bool?, and StateId is a required int.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmProject
{
    /// <summary>
    /// Both collections start empty so tasks and users can be added to a new project at once.
    /// </summary>
    public PmProject()
    {
        PmTask = new HashSet<PmTask>();
        PmUser = new HashSet<PmUser>();
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid InitiatorUid { get; set; }

    public Guid ChiefUid { get; set; }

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

    public int? Checkedout { get; set; }

    public int? Archive { get; set; }

    public Guid? ProUid { get; set; }

    public string Refprojectname { get; set; }

    public Guid? Refprojectuid { get; set; }

    public int? Deleted { get; set; }

    public int? Importance { get; set; }

    /// <summary>
    /// OrgUid, InitiatorUid and ChiefUid are non-nullable, so every project carries a value for
    /// each.
    /// </summary>
    public Guid OrgUid { get; set; }

    public int? Template { get; set; }

    public bool? IsDone { get; set; }

    public string ShareFilePath { get; set; }

    public string SourceDoc { get; set; }

    public int StateId { get; set; }

    public DateTime? SuspensionDate { get; set; }

    public virtual ICollection<PmTask> PmTask { get; set; }

    public virtual ICollection<PmUser> PmUser { get; set; }
}
