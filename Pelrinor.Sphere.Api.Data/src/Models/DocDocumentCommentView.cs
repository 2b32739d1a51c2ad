using System;

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Flat comment row joined with the author's display name.
    /// </summary>
    public class DocDocumentCommentView
    {
        /// <summary>
        /// Отображаемое имя автора комментария
        /// </summary>
        public string AuthorName { get; set; }

        /// <summary>
        /// Id комментария
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Содержимое комментария
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Uid документа
        /// </summary>
        public Guid? DocUid { get; set; }

        /// <summary>
        /// Дата последнего сохранения
        /// </summary>
        public DateTime? DateSaved { get; set; }

        /// <summary>
        /// Uid автора
        /// </summary>
        public Guid? AuthorUid { get; set; }

        /// <summary>
        /// A missing Id becomes 0. AuthorName is for display only and is dropped.
        /// </summary>
        public static explicit operator DocDocumentComment(DocDocumentCommentView view)
        {
            return new DocDocumentComment
            {
                AuthorUid = view.AuthorUid,
                DateSaved = view.DateSaved,
                DocUid = view.DocUid,
                Id = view.Id!.GetValueOrDefault(),
                Name = view.Name
            };
        }
    }
}
