/*
 * Marks one step of a contract as a stage or not and as done or not, with its uid and name.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OblObligationStep
{
    public int Id { get; set; }

    public int ContractId { get; set; }

    public int? StepId { get; set; }

    public bool IsStage { get; set; }

    public bool IsDone { get; set; }

    public Guid Uid { get; set; }

    public string Name { get; set; }
}
