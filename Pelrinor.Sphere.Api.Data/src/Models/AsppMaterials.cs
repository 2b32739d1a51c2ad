using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Pelrinor.Sphere.Api.Data.Aspp;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Справочник Материалов в составе компонентов , процессов для АСПП
    /// </summary>
    public class AsppMaterials
    {
        /// <summary>
        /// The collections start as empty sets, so navigation properties are never null on new
        /// entities.
        /// </summary>
        public AsppMaterials()
        {
            AsppComponentMaterials = new HashSet<AsppComponentMaterials>();
            AsppDocCustomMaterials = new HashSet<AsppDocCustomMaterials>();
            AsppProcessMaterials = new HashSet<AsppProcessMaterials>();
        }

        /// <summary>
        /// Id записи
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Код материала
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Наименование материала
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Ед.изм материала
        /// </summary>
        public int UnitId { get; set; }
        /// <summary>
        /// Нормативный документ
        /// </summary>
        public string RegulationDoc { get; set; }

        /// <summary>
        /// Единица измерения, в которой указывается количество для использованного материала
        /// </summary>
        [NotMapped]
        public double? UnitCount { get; set; }
        
        /// <summary>
        /// Throws if material.Unit is null, and a missing UnitCount becomes 0.
        /// </summary>
        public static explicit operator AsppMaterials(AsppMaterial material)
        {
            return new()
            {
                Code = material.Code,
                Name = material.Name,
                UnitId = material.Unit.Id,
                UnitCount = material.UnitCount ?? 0,
                RegulationDoc = material.RegulationDoc,
                Id = material.Id
            };
        }
        /// <summary>
        /// Only the unit id is carried over; the other unit fields stay at their defaults.
        /// </summary>
        public static explicit operator AsppMaterial(AsppMaterials material)
        {
            return new()
            {
                Code = material.Code,
                Name = material.Name,
                Unit = new()
                {
                    Id = material.UnitId
                },
                UnitCount = material.UnitCount,
                RegulationDoc = material.RegulationDoc,
                Id = material.Id
            };
        }
        /// <summary>
        /// Единица измерения
        /// </summary>
        public virtual AsppUnits Unit { get; set; }
        /// <summary>
        /// Коллекция использованных материалов в составе компонетов в АСПП
        /// </summary>
        public virtual ICollection<AsppComponentMaterials> AsppComponentMaterials { get; set; }
        /// <summary>
        /// Коллекция использованных материалов в документе , но не в технологи
        /// </summary>
        public virtual ICollection<AsppDocCustomMaterials> AsppDocCustomMaterials { get; set; }
        /// <summary>
        /// Коллекция использованных материалов в процессах, изделиях в данном документе
        /// </summary>
        public virtual ICollection<AsppProcessMaterials> AsppProcessMaterials { get; set; }
    }
}
