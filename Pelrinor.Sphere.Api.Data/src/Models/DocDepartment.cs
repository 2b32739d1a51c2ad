/*
 * Department record with a name, comment, prefix, an int Id and a non-nullable Guid Uid, plus the
 * receive marks that reference it in a collection that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDepartment
{
    public string Name { get; set; }

    public string Comment { get; set; }

    public Guid Uid { get; set; }

    public string Prefix { get; set; }

    public int Id { get; set; }

    public virtual ICollection<DocLetterReceiveMark> DocLetterReceiveMark { get; set; } = new HashSet<DocLetterReceiveMark>();
}
