/*
 * Holds three nullable values, Uid, RatState and StateId, with no Id property.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class RatProcessFix
{
    public Guid? Uid { get; set; }

    public int? RatState { get; set; }

    public int? StateId { get; set; }
}
