using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Аудит для документов
    /// </summary>
    public partial class AsppAuditDocuments
    {
        /// <summary>
        /// Идентификатор записи аудита
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Тип действия (1 - создание, 2 - редактирование, 3 - удаление)
        /// </summary>
        public int ActionType { get; set; }
        /// <summary>
        /// Дата совершения действия
        /// </summary>
        public DateTime ActionDate { get; set; }
        /// <summary>
        /// Uid пользователя инициировавшего действие
        /// </summary>
        public Guid UserUid { get; set; }
        /// <summary>
        /// Идентификатор документа
        /// </summary>
        public int? DocumentId { get; set; }
        /// <summary>
        /// Изменения, произошедшие в связи с действием в формате xml
        /// </summary>
        public string Changes { get; set; }

        /// <summary>
        /// Nullable DocumentId, so an audit row can outlive or exist without its document.
        /// </summary>
        public virtual AsppDocs Document { get; set; }
        /// <summary>
        /// Linked through UserUid.
        /// </summary>
        public virtual SecUser User { get; set; }
    }
}
