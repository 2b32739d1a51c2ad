using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Типы иных документов (подтипы внутренних документов)
    /// </summary>
    public enum OtherDocumentSubtypeEnum
    {
        /// <summary>
        /// Охрана труда
        /// </summary>
        [Description("Охрана труда")]
        LaborProtection = 1
    }
}
