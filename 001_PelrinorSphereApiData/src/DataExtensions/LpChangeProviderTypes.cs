using System;
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы провайдера данных для измененгия признака <see cref="LpChange"/>
	/// </summary>
	[Flags]
	public enum LpChangeProviderTypes
	{
		/// <summary>
		/// Вручную
		/// </summary>
		[Description("Вручную")]
		Handmade = 0,

		/// <summary>
		/// 1С
		/// </summary>
		[Description("1С")]
		OneS = 1
	}
}
