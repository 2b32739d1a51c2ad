/*
 * Keeps per-user values keyed by a required UserUid, one nullable integer for each kind of item
 * such as text, task, document, letter, contract and project.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MessageSettings
{
    public int Id { get; set; }

    public Guid UserUid { get; set; }

    public int? Text { get; set; }

    public int? Task { get; set; }

    public int? Document { get; set; }

    public int? Letter { get; set; }

    public int? Action { get; set; }

    public int? Contract { get; set; }

    public int? Rat { get; set; }

    public int? RatProc { get; set; }

    public int? PmProject { get; set; }

    public int? PmTask { get; set; }
}
