using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.Enums
{
    /// <summary>
    /// Виды организационно-распорядительных документов внутренних документов
    /// </summary>
    public enum Виды_ОРД_внутренних_документов
    {
        /// <summary>
        /// Указание
        /// </summary>
        [Description("Указание")]
        Указание = 1,
        /// <summary>
        /// Протокол технического совещания
        /// </summary>
        [Description("Протокол технического совещания")]
        Протокол = 3,
        /// <summary>
        /// Распоряжение по подразделению
        /// </summary>
        [Description("Распоряжение по подразделению")]
        Распоряжение = 4
    }
}
