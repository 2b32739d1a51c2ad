/*
 * Holds a flat report row with no reference properties: it names the product by Code, Name and
 * OrderNum instead of a component id. It also has the same sender, Count, date and document fields
 * as PpDailyRaport.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpRawRaport
{
    public int Id { get; set; }

    public string Code { get; set; } = null!;

    public string Name { get; set; } = null!;

    public string OrderNum { get; set; } = null!;

    public string СehSender { get; set; } = null!;

    public int Count { get; set; }

    public DateOnly Date { get; set; }

    public DateOnly? DateApproval { get; set; }

    public DateOnly? DateDocument { get; set; }

    public string? CehRecepient { get; set; }

    public string? DocNum { get; set; }

    public string? StorageRoom { get; set; }

    public string? PlmOrderCode { get; set; }

    public string? Transit { get; set; }
}
