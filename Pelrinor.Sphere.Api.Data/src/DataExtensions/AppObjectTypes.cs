using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
    /// <summary>
    /// Тип объекта
    /// </summary>
    public enum AppObjectTypes
    {
	    /// <summary>
        /// ПМО
        /// </summary>
        [Description("ПМО")]
		Pmo = 1
    }
}
