/*
 * Links the object named by UidS and TypeS to the one named by UidD and TypeD, with a link type,
 * comment, add date and the adding user; every key field is non-nullable.
 */
#nullable disable
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class ObjLink
{
    public int Id { get; set; }

    public Guid UidS { get; set; }

    public int TypeS { get; set; }

    public Guid UidD { get; set; }

    public int TypeD { get; set; }

    public int LinkTypeId { get; set; }

    public string Comment { get; set; }

    public DateTime DateAdd { get; set; }

    public Guid UserAdd { get; set; }

    public string UserAddText { get; set; }
}
