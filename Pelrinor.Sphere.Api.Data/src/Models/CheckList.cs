/*
 * Holds checklist items; the list starts empty, so adding needs no null check.
 */
using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class CheckList
    {
        public List<CheckListItem> CheckListItems { get; set; } = new List<CheckListItem>();
    }
}
