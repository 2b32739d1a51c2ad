namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Команда шаблона
	/// </summary>
	public interface ITemplateCommand
	{
		/// <summary>
		/// Имя команды
		/// </summary>
		string Name { get; set; }

		/// <summary>
		/// Параметр команды
		/// </summary>
		object Parameter { get; }
	}

	/// <summary>
	/// Команда шаблона заданного типа
	/// </summary>
	/// <typeparam name="T"></typeparam>
	public interface ITemplateCommand<out T> : ITemplateCommand
	{
		/// <summary>
		/// Параметр команды
		/// </summary>
		new T Parameter { get; }
	}
}
