/*
 * Records one logged activity: the user (UserUid may be null, UserName is text), the action and
 * type names, when it was added, and the app, version and system info.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MonActivity
{
    public int Id { get; set; }

    public Guid? UserUid { get; set; }

    public string Name { get; set; }

    public string ActionName { get; set; }

    public string TypeName { get; set; }

    public string Comment { get; set; }

    public DateTime DateAdd { get; set; }

    public string SystemInfo { get; set; }

    public string UserName { get; set; }

    public string AppName { get; set; }

    public string AppVersName { get; set; }
}
