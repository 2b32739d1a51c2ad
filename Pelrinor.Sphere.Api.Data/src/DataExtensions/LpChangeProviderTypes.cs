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
		OneS = 1,

		/// <summary>
		/// Автоматический процесс
		/// </summary>
		[Description("Автоматически")]
		AutomaticProcess = 2,

		/// <summary>
		/// Имена, под которыми репозитории пишут изменения, сделанные человеком через программы
		/// </summary>
		[Description("Вручную")]
		User = Handmade,
		[Description("Вручную")]
		Edm = Handmade,
		[Description("Вручную")]
		Partner = Handmade,
		[Description("Вручную")]
		Clients = Handmade,
		[Description("Вручную")]
		LpPmoService = Handmade
	}
}
