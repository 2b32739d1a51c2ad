namespace Pelrinor.Sphere.Api.Data.Models
{
    //Кросс-таблица для распределения ролей между пользователями
    public class SecUserRole
    {
        /// <summary>
        /// Both links are nullable, so a row can exist with a missing user or role and the same
        /// pair may repeat.
        /// </summary>
        public int Id { get; set; }
        public Guid? UserUid { get; set; }
        public Guid? RoleUid { get; set; }
    }
}
