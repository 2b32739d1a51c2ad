using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Таблица дат пакетного перепроведения документов
    /// </summary>
    public partial class DocActionsFix
    {
        /// <summary>
        /// integer PK DEFAULT nextval('documents.docs_actions_fix_id_seq'::regclass) NOT NULL
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// timestamp without time zone
        /// </summary>
        public DateTime? DateDone { get; set; }
    }
}
