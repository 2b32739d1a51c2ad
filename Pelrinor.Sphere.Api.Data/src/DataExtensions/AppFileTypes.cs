using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы вложений
	/// </summary>
	public enum AppFileTypes
	{
		/// <summary>
		/// Направления на ПМО
		/// </summary>
		[Description("Направления на ПМО")]
		PmoReferrals = 1,

		/// <summary>
		/// Результаты ПМО
		/// </summary>
		[Description("Результаты ПМО")]
		PmoResults = 2
	}
}
