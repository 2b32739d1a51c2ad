using System.Collections.Generic;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
	/// <summary>
	/// Интерфейс построителя команд шаблона
	/// </summary>
	public interface ITemplateCommandsBuilder
	{
		/// <summary>
		/// Получить все команды
		/// </summary>
		IEnumerable<ITemplateCommand> GetCommands();
	}
}
