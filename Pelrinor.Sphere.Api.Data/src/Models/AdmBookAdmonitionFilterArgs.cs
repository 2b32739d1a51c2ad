/*
 * Filter and paging arguments: an optional id, a Period, a name with an exact-match flag, text,
 * Manufactory, Limit and Offset.
 */
#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models;

public class AdmBookAdmonitionFilterArgs
{
    public int? Id { get; set; }

    public Period Period { get; set; }

    public string AdmonitionName { get; set; }

    public bool IsExactlyName { get; set; }

    public string AdmonitionTxt { get; set; }

    public string Manufactory { get; set; }

    public int Limit { get; set; }

    public int Offset { get; set; }
}
