/*
 * Logs one change in a project, optionally in one task of it, as the changed property, its display
 * name, the object type, and old and new values as text.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmActivity
{
    public int Id { get; set; }

    public int ProjectId { get; set; }

    public int? TaskId { get; set; }

    public Guid? UserUid { get; set; }

    public string ChangedProperty { get; set; }

    public string ChangedPropertyName { get; set; }

    public string ChangedObjectType { get; set; }

    public string InitialValue { get; set; }

    public string NewValue { get; set; }
}
