/*
 * Carries every PmTask column, all nullable, plus CpeUid and CpeSupUid, the project's name and its
 * archive, deleted and template status values.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmTaskPlusProjectNameView
{
    public int? Id { get; set; }

    public int? ProjectId { get; set; }

    public int? ParentId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? CompleteMark { get; set; }

    public int? ActiveMark { get; set; }

    public int? Importance { get; set; }

    public Guid? FileRefUid { get; set; }

    public Guid? InitiatorUid { get; set; }

    public DateTime? DateStart { get; set; }

    public int? TaskStateResource { get; set; }

    public Guid? CpeUid { get; set; }

    public Guid? CpeSupUid { get; set; }

    public string ProjectName { get; set; }

    /// <summary>
    /// These three status values are nullable ints, matching the kind of PmProject's Archive,
    /// Deleted and Template.
    /// </summary>
    public int? ProjectArchiveStatus { get; set; }

    public int? ProjectDeletedStatus { get; set; }

    public int? ProjectTemplateStatus { get; set; }
}
