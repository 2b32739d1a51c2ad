/*
 * Turns a template file path and a command builder into a generated Word document stream by
 * collecting the builder's commands and passing them, with the path, to the injected Word engine.
 * When the input or the command list is missing, it returns null without calling the engine.
 */
using Microsoft.Extensions.DependencyInjection;
using Pelrinor.Sphere.Api.Data.DocumentTemplates;

namespace Pelrinor.Sphere.Api.Main.Services.DocTemplates.Files.Engine;

/// <summary>
/// Движок
/// </summary>
[SphereService(ServiceLifetime.Scoped)]
public class OfficeEngine
{
    /// <summary />
    private readonly IWordEngine _wordEngine;

    /// <summary />
    public OfficeEngine(IWordEngine wordEngine)
    {
        _wordEngine = wordEngine;
    }

    //
    // Публичные методы
    // ----------------------------------------

    /// <summary>
    /// Запуск формирования документа
    /// </summary>
    public async Task<Stream?> CreateDocumentFromTemplate(string templateFilePath, ITemplateCommandsBuilder commandsBuilder, CancellationToken ct)
    {
        // Если ошибка, вывод null
        if (string.IsNullOrEmpty(templateFilePath) || commandsBuilder == null)
        {
            return null;
        }

        // Получение команд
        var commands = commandsBuilder.GetCommands();
        // An empty command list also yields null, so callers cannot tell it apart from invalid
        // input.
        if (!commands.Any())
        {
            return null;
        }

        // Формирование документа
        var fStream = await _wordEngine.CreateWordDocument(templateFilePath, commands, ct);
        return fStream;
    }
}
