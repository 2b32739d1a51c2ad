/*
 * Keeps only an action text and its optional add date.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OneSActionLegacy
{
    public int Id { get; set; }

    public string Action { get; set; }

    public DateTime? DateAdd { get; set; }
}
