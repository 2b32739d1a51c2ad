using Pelrinor.Sphere.Api.Data.DataExtensions;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Перечень документов, нумерация которых находится под контролем
    /// </summary>
    public partial class AppNumeration
    {
        /// <summary>
        /// Идентификатор 
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// JSON свойства
        /// </summary>
        public string ExtProperties { get; set; }
    }
}
