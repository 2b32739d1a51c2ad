/*
 * Turns a stored template and a JSON data string into a fixed list of template commands. The
 * constructor checks the data and the template meta, then runs GetCommandsIterator once and stores
 * the result as an array. So every validation error is thrown at construction, and GetCommands
 * returns the same array on each call. For a meta of type "root", a "Name" command with the
 * template name comes first, followed by whatever the handler factory yields for that meta type.
 */
using System.Text.Json;

using Pelrinor.Sphere.Api.Data.DocumentTemplates.Commands;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
    /// <summary>
    /// Формирует печатную форму в формате json
    /// </summary>
    class JsonCommandsBuilder : ITemplateCommandsBuilder
    {
        private readonly IEnumerable<ITemplateCommand> _commands;

        public JsonCommandsBuilder(Templates template, string jsonData)
        {
            if (string.IsNullOrEmpty(jsonData))
                throw new JsonDataException("Data is empty");

            JsonElement data;

            // The root element is cloned because a JsonElement is valid only while its
            // JsonDocument is undisposed; the clone outlives the using block.
            using (JsonDocument document = JsonDocument.Parse(jsonData))
                data = document.RootElement.Clone();

            if (data.ValueKind != JsonValueKind.Object)
                throw new JsonDataException("Data invalid");

            if (string.IsNullOrEmpty(template.Template))
                throw new JsonMetaException("Meta is empty");

            // Meta property names match case-insensitively, so "type" and "Type" in the stored
            // text both fill meta.Type.
            JsonTemplateValue? meta = JsonSerializer.Deserialize<JsonTemplateValue>(template.Template, new JsonSerializerOptions()
            {
                PropertyNameCaseInsensitive = true
            });

            if (meta == null || string.IsNullOrEmpty(template.Name))
                throw new JsonMetaException("Meta invalid");

            // ToArray runs the lazy iterator now, so its meta and required-value exceptions come
            // from the constructor and not from the first enumeration.
            _commands = GetCommandsIterator(template, meta, data)
                .ToArray();
        }

        #region ITemplateCommandsBuilder Members

        public IEnumerable<ITemplateCommand> GetCommands()
        {
            return _commands;
        }

        #endregion
        private static IEnumerable<ITemplateCommand> GetCommandsIterator(Templates template, JsonTemplateValue meta, JsonElement data)
        {
            if (meta == null || string.IsNullOrEmpty(meta.Type))
                throw new JsonMetaException("Meta data invalid");

            // A required meta fails only on JSON null or an Undefined element; an empty string or
            // an empty object passes.
            if (meta.IsRequired && (data.ValueKind == JsonValueKind.Null || data.ValueKind == JsonValueKind.Undefined))
                throw new JsonDataException("Value '" + meta.Name + "' required, but not found");

            if(meta.Type == "root")
            {
                if(template == null ||  string.IsNullOrEmpty(template.Name))
                    throw new JsonMetaException("Template invalid '" +  template?.Name + "'");
                yield return new TemplateCommand<string>("Name", template.Name);
            }

            // Every meta type, root included, goes to the factory; its commands follow the
            // optional Name command in order.
            IEnumerable<ITemplateCommand> handledCommands = JsonCommandHandlerFactory.GetHandler(meta.Type, meta, data, null);
            foreach (ITemplateCommand command in handledCommands)
            {
                yield return command;
            }
        }
    }
}
