/*
 * Stores an action text with a type, a checked flag, an optional add date and a comment, and
 * collects the InfUserTransfer rows that point to it; the constructor starts that collection
 * empty.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class OneSAction
{
    public OneSAction()
    {
        InfUserTransfer = new HashSet<InfUserTransfer>();
    }

    public int Id { get; set; }

    public string Action { get; set; }

    public bool IsChecked { get; set; }

    public DateTime? DateAdd { get; set; }

    public string Comment { get; set; }

    public int ActionType { get; set; }

    public virtual ICollection<InfUserTransfer> InfUserTransfer { get; set; }
}
