/*
 * Links a lead task to a follow task by uid with a nullable DependentValue.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmDateByTask
{
    public int Id { get; set; }

    public Guid? FollowTaskUid { get; set; }

    public Guid? LeadTaskUid { get; set; }

    public bool? DependentValue { get; set; }
}
