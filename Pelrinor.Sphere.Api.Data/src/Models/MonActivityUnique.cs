/*
 * Pairs a nullable date with a nullable user uid; there is no key property.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MonActivityUnique
{
    public DateTime? DateAdd { get; set; }

    public Guid? UserUid { get; set; }
}
