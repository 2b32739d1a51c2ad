/*
 * Logs one change on a task by its int Taskid: the field Name and Readname, the old and new values
 * with their info text, the save time, and the saving user's Guid and info.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public partial class ProTaskChange
{
    public int Id { get; set; }

    public string? Name { get; set; }

    public string? Oldvalue { get; set; }

    public string? Newvalue { get; set; }

    public DateTime Datesave { get; set; }

    public Guid Usersaveuid { get; set; }

    public string? Usersaveinfo { get; set; }

    public int Taskid { get; set; }

    public string? Readname { get; set; }

    public string? OldvalueInfo { get; set; }

    public string? NewvalueInfo { get; set; }
}
