using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Виды внутренних документов
    /// </summary>
    public enum Виды_разных_внутренних_документов
    {
        /// <summary>
        /// Прочее
        /// </summary>
        [Description("Прочее")]
        Разные = 1
    }
}
