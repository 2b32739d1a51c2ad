/*
 * Pairs a department Guid with a user Guid. Both are nullable and have no navigation properties,
 * so joins go through the raw Guids.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models;

public class DocDepartmentUser
{
    public int Id { get; set; }

    public Guid? DocDeptUid { get; set; }

    public Guid? UserUid { get; set; }
}
