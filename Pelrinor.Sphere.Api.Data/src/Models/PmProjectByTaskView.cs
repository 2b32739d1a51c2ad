/*
 * Carries a subset of PmProject's columns, all nullable, alongside a Taskuid and a TaskResp uid.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class PmProjectByTaskView
{
    public Guid? Taskuid { get; set; }

    /// <summary>
    /// Both ProjectId and Id are present here, so check which one a query filters on before relying
    /// on either.
    /// </summary>
    public int? ProjectId { get; set; }

    public int? Id { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public Guid? InitiatorUid { get; set; }

    public Guid? ChiefUid { get; set; }

    public Guid? ResponsibleUid { get; set; }

    public DateTime? DateStart { get; set; }

    public DateTime? DateEnd { get; set; }

    public int? CompleteMark { get; set; }

    public Guid? FileRefUid { get; set; }

    public string Customer { get; set; }

    public string FullName { get; set; }

    public string Number { get; set; }

    public Guid? ResponsibleSupportUid { get; set; }

    public string Worth { get; set; }

    public string Rationale { get; set; }

    public int? Checkedout { get; set; }

    public int? Archive { get; set; }

    public Guid? TaskResp { get; set; }
}
