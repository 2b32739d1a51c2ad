/*
 * Carries a ratification process in view form, with its steps and process-level responsibles, and
 * casts it explicitly to the RatProcess entity. The cast builds the entity's collections by
 * casting each element through the step and responsible view operators. Each nested item therefore
 * converts under the same rules as a direct cast of that item. Nullable Id, IsArchive and
 * PriorityId fall back to 0 on the entity when missing.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcView
    {
        public int? Id { get; set; }

        public Guid? Uid { get; set; }

        public string? Name { get; set; }

        public DateTime? DateAdd { get; set; }

        public Guid? AuthorUid { get; set; }

        public int? TypeId { get; set; }

        public int? StateId { get; set; }

        public string? Comment { get; set; }

        public Guid? TemplateUid { get; set; }

        public string? AuthorName { get; set; }

        public int? IsArchive { get; set; }

        public Guid? ParentUid { get; set; }

        public Guid? PrevProcUid { get; set; }

        public int? PriorityId { get; set; }

        public Guid? UserCloseUid { get; set; }

        public DateTime? DateClose { get; set; }

        public string? UserCloseDisplaytxt { get; set; }

        public Guid? FavouriteAuthorUid { get; set; }

        public List<RatProcessXtResponsiblelistView>? RatProcessXtResponsiblelist { get; set; }

        public List<RatProcStepView>? RatProcessSteps { get; set; }

        public bool? Isnewtypeprocess { get; set; }

        public string? WhatsNew { get; set; }

        public Guid? DocVersionUid { get; set; }

        public bool? IsProcessUrgent { get; set; }

        public Guid? ResponsibleOrgunitUid { get; set; }

        public string? ResponsibleOrgunitName { get; set; }

        public string? ProcessCloseComment { get; set; }

        public string? UserRestartedContinuedProcess { get; set; }

        /// <summary>
        /// NotMapped keeps this out of the ORM's column mapping; the value is only handed on to the
        /// entity by the cast below.
        /// </summary>
        [NotMapped]
        public Guid RatificationObjectUid { get; set; } // Добавлено в рамках плашки "требует согласования" при работе с договорами

        /// <summary>
        /// AuthorName, FavouriteAuthorUid and ResponsibleOrgunitName are not carried over, so they
        /// are lost when a view becomes an entity.
        /// </summary>
        public static explicit operator RatProcess(RatProcView view)
        {
            var result = new RatProcess
            {
                Id = view.Id ?? default,
                Uid = view.Uid,
                Name = view.Name,
                DateAdd = view.DateAdd,
                AuthorUid = view.AuthorUid,
                TypeId = view.TypeId,
                StateId = view.StateId,
                Comment = view.Comment,
                TemplateUid = view.TemplateUid,
                IsArchive = view.IsArchive ?? default,
                ParentUid = view.ParentUid,
                UserCloseUid = view.UserCloseUid,
                DateClose = view.DateClose,
                UserCloseDisplaytxt = view.UserCloseDisplaytxt,
                Isnewtypeprocess = view.Isnewtypeprocess,
                DocVersionUid = view.DocVersionUid,
                IsProcessUrgent = view.IsProcessUrgent,
                ProcessCloseComment = view.ProcessCloseComment,
                RatificationObjectUid = view.RatificationObjectUid
            };

            // Unlike the steps below, a view without the responsible list
            // yields an empty list on the entity.
            result.RatProcessXtResponsiblelist = (view.RatProcessXtResponsiblelist ?? new List<RatProcessXtResponsiblelistView>()).Select(r => (RatProcessXtResponsiblelist)r)
                                                                          .ToList();

            result.ResponsibleOrgunitUid = view.ResponsibleOrgunitUid;

            result.UserRestartedContinuedProcess = view.UserRestartedContinuedProcess;

            result.WhatsNew = view.WhatsNew;

            result.PrevProcUid = view.PrevProcUid;

            // A missing priority becomes 0 rather than null; for example, a view without
            // PriorityId yields an entity with priority 0.
            result.PriorityId = view.PriorityId ?? default;

            // A null step list stays null on the entity, while an empty list gives a new empty
            // list.
            result.RatProcessStep = view.RatProcessSteps?.Select(s => (RatProcessStep)s).ToList();

            return result;
        }
    }
}
