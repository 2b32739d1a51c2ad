/*
 * Stores one action with an int ActionType, optional Comment and Data text, an IsChecked flag and
 * a DateAdd date.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class PpParserAction
{
    public int Id { get; set; }

    public string? Comment { get; set; }

    public int ActionType { get; set; }

    public string? Data { get; set; }

    public bool IsChecked { get; set; }

    public DateOnly DateAdd { get; set; }
}
