using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Виды документов по охране труда
    /// </summary>
    public enum LaborProtectionDocumentKindEnum
    {
        /// <summary>
        /// Направление на ПМО
        /// </summary>
        [Description("Направление на ПМО")]
        PmoReferral = 1
    }
}
