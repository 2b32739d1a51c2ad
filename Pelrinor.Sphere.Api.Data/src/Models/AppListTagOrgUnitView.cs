/*
 * Holds one named, ordered entry with its Uid and its owner's Uid and name; every field may be
 * null, including Id and ShowOrder.
 */
using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    public partial class AppListTagOrgUnitView
    {
        public int? Id { get; set; }
        public Guid? Uid { get; set; }
        public string Name { get; set; }
        public int? ShowOrder { get; set; }
        public Guid? OwnerUid { get; set; }
        public string OwnerName { get; set; }
    }
}
