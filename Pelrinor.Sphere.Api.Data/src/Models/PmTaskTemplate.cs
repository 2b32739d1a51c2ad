/*
 * Holds a task name and description with a required ResponsibleUid.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmTaskTemplate
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid ResponsibleUid { get; set; }
}
