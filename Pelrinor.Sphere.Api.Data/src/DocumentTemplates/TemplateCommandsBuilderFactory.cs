/*
 * Turns template data into template commands: the factory returns a JSON builder for a template
 * with JSON data, or a reflection builder for an ITemplateData model. The reflection builder reads
 * public instance and interface properties marked TemplateValue. Nested models are walked
 * recursively with dotted names, collections become a table or a marked list, and any other value
 * becomes a formatted string command. All commands are built once, in the constructor.
 */
using System.Collections;
using System.Reflection;

using Pelrinor.Sphere.Api.Data.DocumentTemplates.Commands;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using Pelrinor.Sphere.Api.Data.DataExtensions;
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates
{
    /// <summary>
    /// Выбирает построитель команд по виду данных шаблона
    /// </summary>
    public static class TemplateCommandsBuilderFactory
    {
        /// <summary>
        /// Данные в json по мета-описанию шаблона
        /// </summary>
        public static ITemplateCommandsBuilder CreateBuilder(Templates template, string jsonData)
            => new JsonCommandsBuilder(template, jsonData);

        /// <summary>
        /// Модель со свойствами, отмеченными TemplateValue
        /// </summary>
        public static ITemplateCommandsBuilder CreateBuilder(ITemplateData templateData)
            => new TemplateDataCommandsBuilder(templateData);
    }

    /// <summary>
    /// Строит команды из свойств модели с атрибутом TemplateValue: значения форматируются в строки,
    /// вложенная модель даёт имена "Родитель.Свойство", список моделей - таблицу
    /// </summary>
    class TemplateDataCommandsBuilder : ITemplateCommandsBuilder
    {
        private readonly IEnumerable<ITemplateCommand> _commands;

        public TemplateDataCommandsBuilder(ITemplateData templateData)
        {
            if (templateData == null)
                throw new JsonDataException("Data is empty");

            // ToArray forces the lazy iterator, so a missing required value throws from the
            // constructor rather than on a later enumeration, and reflection runs only once per
            // builder.
            _commands = GetCommands(templateData, null).ToArray();
        }

        public IEnumerable<ITemplateCommand> GetCommands()
        {
            return _commands;
        }

        /// <summary>
        /// The class's own properties come before interface properties, so DistinctBy keeps the
        /// class's attribute when both have one. An interface property counts only when the class
        /// property of that name is unmarked, since unmarked ones are filtered out first.
        /// </summary>
        private static IEnumerable<(PropertyInfo Property, TemplateValueAttribute Attribute)> GetValues(Type type)
            => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Concat(type.GetInterfaces().SelectMany(x => x.GetProperties()))
                .Select(x => (Property: x, Attribute: x.GetCustomAttribute<TemplateValueAttribute>()))
                .Where(x => x.Attribute != null)
                .DistinctBy(x => x.Property.Name);

        private static IEnumerable<ITemplateCommand> GetCommands(object data, string parentName)
        {
            foreach (var (property, attribute) in GetValues(data.GetType()))
            {
                // For example, a property Signer holding a SphereUser yields "Signer.Lastname",
                // "Signer.Firstname" and so on.
                string name = parentName == null ? property.Name : parentName + "." + property.Name;
                object value = property.GetValue(data);

                // The check runs before the type dispatch: null or an empty string fails it, but
                // an empty collection or a nested model with empty values does not.
                if (attribute.IsRequired && (value == null || value is string s && string.IsNullOrEmpty(s)))
                    throw new JsonDataException("Value '" + name + "' required, but not found");

                if (value is ITemplateData nested)
                {
                    foreach (var command in GetCommands(nested, name))
                        yield return command;
                }
                else if (value is IEnumerable rows and not string)
                {
                    // Strings are excluded above because they are IEnumerable of chars. The row
                    // type comes from the declared property type, not from the runtime value.
                    yield return GetTable(name, property.PropertyType, rows);
                }
                else
                {
                    yield return new TemplateCommand<string>(name, GetString(value, attribute.Format));
                }
            }
        }

        private static ITemplateCommand GetTable(string name, Type listType, IEnumerable rows)
        {
            // List<SphereUser> gives SphereUser as the row type. A non-generic, non-array declared
            // type falls back to object, which has no marked properties, so its items become a
            // marked list.
            Type rowType = listType.IsArray ? listType.GetElementType()
                : listType.GetGenericArguments().FirstOrDefault() ?? typeof(object);
            var columns = GetValues(rowType).ToArray();

            // Строки простых значений - маркированный список
            if (columns.Length == 0)
                return new TemplateMarkedListCommand(name, rows.Cast<object>().Select(x => GetString(x, null)));

            TemplateTableCommand table = new("$Table(" + name + ")");
            table.AddColumn("RowNum");
            foreach (var column in columns)
                table.AddColumn(column.Property.Name);

            int rowNum = 0;
            foreach (object row in rows)
            {
                // Row numbers start at 1; the first row gets "1".
                table.AddOrSetValue(new TemplateCommand<string>("RowNum", (++rowNum).ToString()));
                foreach (var (property, attribute) in columns)
                    table.AddOrSetValue(new TemplateCommand<string>(property.Name, GetString(property.GetValue(row), attribute.Format)));
            }
            return table;
        }

        /// <summary>
        /// An enum with a format takes the IFormattable branch, since Enum implements it, so it is
        /// formatted rather than described. Without a format an enum gives its description, and
        /// null gives an empty string.
        /// </summary>
        private static string GetString(object value, string format)
            => value switch
            {
                null => string.Empty,
                DateOnly date when !string.IsNullOrEmpty(format) => date.ToString(format),
                IFormattable formattable when !string.IsNullOrEmpty(format) => formattable.ToString(format, null),
                Enum e => e.GetEnumDescription(),
                _ => value.ToString() ?? string.Empty
            };
    }
}
