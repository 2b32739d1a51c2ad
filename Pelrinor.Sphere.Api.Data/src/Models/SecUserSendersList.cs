namespace Pelrinor.Sphere.Api.Data.Models
{
    // Список замещений
    public class SecUserSendersList
    {
        public int Id { get; set; }
        // Ссылка на пользователя(Главный) 
        public Guid? MainUid { get; set; }
        // Ссылка на пользователя(Заменяемый)
        public Guid? SubUid { get; set; }
        /// <summary>
        /// The only non-nullable flag, so every substitution row states whether signing is allowed.
        /// </summary>
        public bool CanSignDocs { get; set; }
    }
}
