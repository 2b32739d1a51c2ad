/*
 * Records an amount for a contract, optionally for one contract step, with arrival date, author,
 * comment, a plan flag and a state; Amount is a double.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblProfit
{
    public int Id { get; set; }

    public Guid ContractUid { get; set; }

    public double Amount { get; set; }

    public DateTime DateArrived { get; set; }

    public Guid AuthorUid { get; set; }

    public string Comment { get; set; }

    public bool IsPlan { get; set; }

    public Guid? ContractStepUid { get; set; }

    public int StateId { get; set; }
}
