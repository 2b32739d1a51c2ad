/*
 * Describes an organizational unit with a type, inner and numeric codes, short and full names,
 * optional category, domain and external uids, and flags for top-level and real units.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OrgUnit
{
    public int Id { get; set; }

    public Guid Uid { get; set; }

    public int TypeId { get; set; }

    public bool? IsReal { get; set; }

    public bool IsTop { get; set; }

    public string InnerCode { get; set; }

    public string CodeNum { get; set; }

    public Guid? CatUid { get; set; }

    public string Name { get; set; }

    public string Fullname { get; set; }

    public string Comment { get; set; }

    public Guid? DomainUid { get; set; }

    public Guid? ExternalUid { get; set; }

    /// <summary>
    /// IsActive and IsTeam are nullable ints, not bools, so they hold a number or null rather than
    /// true or false.
    /// </summary>
    public int? IsActive { get; set; }

    public int? IsTeam { get; set; }
}
