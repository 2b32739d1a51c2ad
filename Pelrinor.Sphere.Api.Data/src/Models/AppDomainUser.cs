using System;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Домены-папки, доступные пользователю через его роли (представление над SecUserRole и
    /// AppDomainRole, без запрещённых связей)
    /// </summary>
    public partial class AppDomainUser
    {
        /// <summary>
        /// Пользователь
        /// </summary>
        public Guid UserUid { get; set; }
        /// <summary>
        /// Uid домена-папки
        /// </summary>
        public Guid AppDomainUid { get; set; }
    }
}
