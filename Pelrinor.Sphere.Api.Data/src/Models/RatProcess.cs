/*
 * Models a ratification process with its dates, state, author, priority and closing data. It also
 * holds references to a document version and an organisation unit, plus collections of
 * admonitions, objects, steps and responsible entries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public  class RatProcess
    {
        /// <summary>
        /// Starts every child collection as an empty HashSet, so a new process can take children at
        /// once without null checks.
        /// </summary>
        public RatProcess()
        {
            RatProcessAdmonition = new HashSet<RatProcessAdmonition>();
            RatProcessObject = new HashSet<RatProcessObject>();
            RatProcessStep = new HashSet<RatProcessStep>();
            RatProcessXtResponsiblelist = new HashSet<RatProcessXtResponsiblelist>();
        }

        public int Id { get; set; }
        public Guid? Uid { get; set; }
        public string Name { get; set; }
        public DateTime? DateAdd { get; set; }
        public Guid? AuthorUid { get; set; }
        public int? TypeId { get; set; }
        public int? StateId { get; set; }
        public string Comment { get; set; }
        public Guid? TemplateUid { get; set; }
        public int? PriorityId { get; set; }
        /// <summary>
        /// Held as an int rather than a bool, so it is compared as a number.
        /// </summary>
        public int IsArchive { get; set; }
        public Guid? ParentUid { get; set; }
        public Guid? UserCloseUid { get; set; }
        public DateTime? DateClose { get; set; }
        public string UserCloseDisplaytxt { get; set; }
        public Guid? PrevProcUid { get; set; }
        public bool? Isnewtypeprocess { get; set; }
        public string WhatsNew { get; set; }
        public Guid? DocVersionUid { get; set; }
        public bool? IsProcessUrgent { get; set; }
        public Guid? ResponsibleOrgunitUid { get; set; }
        public string ProcessCloseComment { get; set; }
        public string UserRestartedContinuedProcess { get; set; }

        /// <summary>
        /// Unmapped, so it is neither stored nor loaded; it keeps Guid.Empty unless code sets it.
        /// </summary>
        [NotMapped]
        public Guid RatificationObjectUid { get; set; }

        /// <summary>
        /// The navigation properties are virtual so that an Entity Framework Core lazy-loading
        /// proxy can override them. Without proxies, these two references stay null unless they are
        /// included in the query or loaded explicitly.
        /// </summary>
        public virtual DocDocumentVersion DocVersionU { get; set; }
        public virtual OrgUnit ResponsibleOrgunitU { get; set; }
        public virtual ICollection<RatProcessAdmonition> RatProcessAdmonition { get; set; }
        public virtual ICollection<RatProcessObject> RatProcessObject { get; set; }
        public virtual ICollection<RatProcessStep> RatProcessStep { get; set; }
        public virtual ICollection<RatProcessXtResponsiblelist> RatProcessXtResponsiblelist { get; set; }
    }
}
