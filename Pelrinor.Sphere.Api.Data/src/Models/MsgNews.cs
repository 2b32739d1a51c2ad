/*
 * Stores a news item with its author, add and actual dates, pin and publish flags, and holds the
 * MsgNewsRole and MsgNewsUser rows that point back to it through NewsId.
 */
#nullable disable
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class MsgNews
{
    /// <summary>
    /// Both collections start empty, so roles and users can be added to a new item without a null
    /// check.
    /// </summary>
    public MsgNews()
    {
        MsgNewsRole = new HashSet<MsgNewsRole>();
        MsgNewsUser = new HashSet<MsgNewsUser>();
    }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Content { get; set; }

    public DateTime? DateAdd { get; set; }

    public Guid? UserAddUid { get; set; }

    public string UserAddName { get; set; }

    public DateTime? DateActual { get; set; }

    public bool? IsPinned { get; set; }

    public bool? IsPublished { get; set; }

    /// <summary>
    /// IsMandatory is a plain bool, so unlike IsPinned and IsPublished it always has a value and
    /// defaults to false.
    /// </summary>
    public bool IsMandatory { get; set; }

    public virtual ICollection<MsgNewsRole> MsgNewsRole { get; set; }

    public virtual ICollection<MsgNewsUser> MsgNewsUser { get; set; }
}
