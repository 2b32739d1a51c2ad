/*
 * Holds a task comment with its author's name and converts it to ProTaskComment, where a missing
 * Id or TypeId becomes 0 and AuthorName is dropped.
 */
using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class ProTaskCommentView
    {
        public int? Id { get; set; }
        public int? ElemId { get; set; }
        public string Name { get; set; }
        public DateTime? DateSaved { get; set; }
        public Guid? AuthorUid { get; set; }
        public string AuthorName { get; set; }
        public int? TypeId { get; set; }

        /// <summary>
        /// ElemId, AuthorUid and DateSaved stay nullable in the result, so their nulls pass through
        /// unchanged.
        /// </summary>
        public static explicit operator ProTaskComment(ProTaskCommentView view) =>
            new ProTaskComment
            {
                Id = view.Id.GetValueOrDefault(),
                AuthorUid = view.AuthorUid,
                DateSaved = view.DateSaved,
                ElemId = view.ElemId,
                Name = view.Name,
                TypeId = view.TypeId.GetValueOrDefault()
            };
    }
}
