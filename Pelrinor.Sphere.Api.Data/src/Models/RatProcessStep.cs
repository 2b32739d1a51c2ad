/*
 * Holds one step of a RatProcess: an ordering value, a name, a state, the users involved, block
 * and type ids, a resolution, and dates for adding, reading, closing, ending and receipt. A step
 * can point to a parent step by ParentStepUid and list earlier users in UsersBefore. Its
 * responsible-list rows sit in a set that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class RatProcessStep
{
    public int Id { get; set; }

    public Guid? Uid { get; set; }

    public Guid? ProcUid { get; set; }

    public DateTime? DateAdd { get; set; }

    public Guid? AuthorUid { get; set; }

    /// <summary>
    /// Because this is a double, values such as 1.5 sort between 1 and 2.
    /// </summary>
    public double? OrderFlow { get; set; }

    public string? Name { get; set; }

    public int? StateId { get; set; }

    public Guid? InitiatorUid { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public int? BlockTypeId { get; set; }

    public string? Resolution { get; set; }

    public DateTime? DateClose { get; set; }

    public Guid? AcceptorUid { get; set; }

    public DateTime? DateRead { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? TypeId { get; set; }

    public bool? WaitForAll { get; set; }

    /// <summary>
    /// This is a nullable array, so null and an empty array are distinct values to check for.
    /// </summary>
    public Guid[]? UsersBefore { get; set; }

    public bool? Iscontinued { get; set; }

    public Guid? ParentStepUid { get; set; }

    public string? StepTag { get; set; }

    public bool? IsLastStep { get; set; }

    public DateTime? DateStepReceived { get; set; }

    public bool? ToRatificationList { get; set; }

    public Guid? ActualUserHandledUid { get; set; }

    public TimeSpan? TempTimeLeftToRespond { get; set; }

    public TimeSpan? TempTimePassedFromBeginning { get; set; }

    public virtual SecUser? ActualUserHandledU { get; set; }

    public virtual RatProcess? ProcU { get; set; }

    public virtual ICollection<RatProcessStepXtResponsiblelist> RatProcessStepXtResponsiblelist { get; set; } = new HashSet<RatProcessStepXtResponsiblelist>();

    /// <summary>
    /// Apart from Id, this is the only non-nullable scalar, so a new instance holds false until it
    /// is set.
    /// </summary>
    public bool IsFromTemplate { get; set; }
}
