using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Медицинские ограничения
	/// </summary>
	public enum LpPmoMedContraindications
	{
		/// <summary>
		/// Заключение не дано
		/// </summary>
		[Description("Заключение не дано")]
		NoConclusionGiven = 0,

		/// <summary>
		/// Не выявлено
		/// </summary>
		[Description("Не выявлено")]
		NotIdentified = 1,

		/// <summary>
		/// Выявлено(временное)
		/// </summary>
		[Description("Выявлено(временное)")]
		IdentifiedTemporary = 2,

		/// <summary>
		/// Выявлено
		/// </summary>
		[Description("Выявлено")]
		Identified = 3
    }
}
