using System;
using System.ComponentModel;

namespace Pelrinor.Sphere.Api.Data.DataExtensions
{
	/// <summary>
	/// Типы задачи
	/// </summary>
	[Flags]
	public enum TaskTypeEnum
	{
	    /// <summary>
	    /// Задача
	    /// </summary>
	    [Description("Задача")]
	    Task = 1,

	    /// <summary>
	    /// Проект
	    /// </summary>
	    [Description("Проект")]
	    Project = 2,

	    /// <summary>
	    /// Поручение
	    /// </summary>
	    [Description("Поручение")]
	    Order = 4,

	    /// <summary>
	    /// Заявка
	    /// </summary>
	    [Description("Заявка")]
	    Request = 16
	}
}
