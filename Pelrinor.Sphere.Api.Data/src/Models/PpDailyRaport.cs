/*
 * Holds one Count for a PpProdPlanKitComponent on a Date, with a required CehSender and optional
 * approval and document dates, CehRecepient, DocNum, StorageRoom, PlmOrderCode and Transit.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpDailyRaport
{
    public int Id { get; set; }

    public int KitCompId { get; set; }

    /// <summary>
    /// The null! initializer only silences the nullable warning, so a new instance has a null
    /// CehSender until it is set.
    /// </summary>
    public string CehSender { get; set; } = null!;

    public int Count { get; set; }

    public DateOnly Date { get; set; }

    public DateOnly? DateApproval { get; set; }

    public DateOnly? DateDocument { get; set; }

    public string? CehRecepient { get; set; }

    public string? DocNum { get; set; }

    public string? StorageRoom { get; set; }

    public string? PlmOrderCode { get; set; }

    public string? Transit { get; set; }

    public virtual PpProdPlanKitComponent KitComp { get; set; } = null!;
}
