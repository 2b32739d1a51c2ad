/*
 * Describes a link between two objects, one given by the S-suffixed properties and the other by
 * the D-suffixed ones, with link type, comment, and who added the link and when. The explicit
 * conversion to ObjLink keeps only ids, uids, types and audit values.
 */
using Pelrinor.Sphere.Api.Data.Models;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ObjLinkView
    {
        public int? Id { get; set; }

        public Guid? UidS { get; set; }

        public string NameS { get; set; }

        public int? TypeS { get; set; }

        public int? SubTypeS { get; set; }

        public Guid? UidD { get; set; }

        public string NameD { get; set; }

        public int? TypeD { get; set; }

        public int? SubTypeD { get; set; }

        public int? LinkTypeId { get; set; }

        public string Comment { get; set; }

        public DateTime? DateAdd { get; set; }

        public Guid? UserAdd { get; set; }

        public string UserAddText { get; set; }

        /// <summary>
        /// Null ids and types become 0, null uids become Guid.Empty, and a null DateAdd becomes
        /// DateTime.MinValue. The names and subtypes of both ends are dropped.
        /// </summary>
        public static explicit operator ObjLink(ObjLinkView link) => new ObjLink
        {
            Comment = link.Comment,
            DateAdd = link.DateAdd.GetValueOrDefault(),
            Id = link.Id.GetValueOrDefault(),
            LinkTypeId = link.LinkTypeId.GetValueOrDefault(),
            TypeD = link.TypeD.GetValueOrDefault(),
            TypeS = link.TypeS.GetValueOrDefault(),
            UidD = link.UidD.GetValueOrDefault(),
            UidS = link.UidS.GetValueOrDefault(),
            UserAdd = link.UserAdd.GetValueOrDefault(),
            UserAddText = link.UserAddText
        };
    }
}
