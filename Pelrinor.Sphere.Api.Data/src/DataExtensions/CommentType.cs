using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы комментариев
	/// </summary>
	public enum CommentType
	{
		/// <summary>
		/// Пользовательский
		/// </summary>
		[Description("Пользовательский")]
		User = 1,

		/// <summary>
		/// Системный
		/// </summary>
		[Description("Системный")]
		System = 2
	}
}
