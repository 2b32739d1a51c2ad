/*
 * Turns a JSON metadata tree and a matching JSON data document into a flat sequence of template
 * commands. GetHandler dispatches on each node's type string; the root, group and optional
 * handlers deserialize their subType array into child metadata, look up each child's value by
 * name, and call GetHandler again with a dotted path from GetPropertyName, so command names mirror
 * the nesting. Leaf handlers convert values through GetValue and GetStringValue, tables become one
 * table command, and user objects are expanded by a separate builder. Handlers are iterators, so
 * metadata and data errors surface only during enumeration, after earlier commands have already
 * been yielded.
 */
using System.Text.Json;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Commands;
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

internal static class JsonCommandHandlerFactory
{
    /// <summary>
    /// The switch runs eagerly, so an unknown type throws as soon as GetHandler is called, while
    /// the named handlers do nothing until enumerated. Type strings are matched case-sensitively
    /// here, although GetValue lower-cases them.
    /// </summary>
    public static IEnumerable<ITemplateCommand> GetHandler(string commandType, JsonTemplateValue meta, JsonElement value, string? parentName)
        => commandType switch
        {
            "root" => GetRootCommands(meta, value, parentName),
            "bool" => GetBoolCommands(meta, value, parentName),
            "byte" or "int16" or "int32" or "int64" or "float" or "double" or "string" => GetStringCommands(meta, value, parentName),
            "date" => GetDateCommands(meta, value, parentName),
            "string[]" => GetMarkedListCommands(meta, value, parentName),
            "group" => GetGroupCommands(meta, value, parentName),
            "table" => GetTableCommands(meta, value, parentName),
            "optional" => GetOptionalCommands(meta, value, parentName),
            "sphereUser" or "sphereSignerUser" => GetSphereUserCommands(meta, value, parentName),
            _ => throw new NotImplementedException($"'{commandType}': type is not implemented")
        };

    #region Handlers

    static IEnumerable<ITemplateCommand> GetRootCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (!meta.SubType.HasValue)
            throw new JsonMetaException("Property 'subType' not defined for 'root'");

        // Select is deferred, so each subType element is deserialized only when the loop reaches
        // it.
        IEnumerable<JsonTemplateValue> metadata = meta.SubType.Value.EnumerateArray().Select(x => GetMeta(x));

        foreach (JsonTemplateValue v in metadata)
        {
            if (string.IsNullOrEmpty(v.Type))
                throw new JsonMetaException("Meta data invalid");

            // A missing property leaves a default element whose ValueKind is Undefined, which
            // GetValue treats like null.
            value.TryGetProperty(v.Name!, out JsonElement valueElement);
            // Children are prefixed with this node's path only when it has a name; an unnamed root
            // passes null, dropping any incoming parent path, so its children get top-level names
            // such as 'Title'.
            foreach (var command in GetHandler(v.Type, v, valueElement, meta.Name == null ? null : GetPropertyName(parentName, meta.Name)))
                yield return command;
        }
    }

    static IEnumerable<ITemplateCommand> GetBoolCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Type)) 
            throw new JsonMetaException("Meta data invalid");

        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        // Each bool yields a pair of flags: for 'signed' under 'Contract', true gives
        // $Optional(Contract.Signed)=true and $Optional(Contract.SignedNot)=false, false gives the
        // reverse, and a missing value makes both false because the two null fallbacks differ.
        yield return new TemplateCommand<bool>(GetPropertyName(parentName, meta.Name, "Optional"), GetValue(value, meta.Type) ?? false);
        yield return new TemplateCommand<bool>(GetPropertyName(parentName, meta.Name + "Not", "Optional"), !(GetValue(value, meta.Type) ?? true));
    }

    static IEnumerable<ITemplateCommand> GetStringCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Type)) 
            throw new JsonMetaException("Meta data invalid");

        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        // A missing value becomes an empty string, and Format is passed to the value's own
        // ToString.
        yield return new TemplateCommand<string>(GetPropertyName(parentName, meta.Name), GetStringValue(value, meta.Type, meta.Format));
    }

    static IEnumerable<ITemplateCommand> GetDateCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Type))
            throw new JsonMetaException("Meta data invalid");

        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        // ToLocalTime shifts the parsed value into the host's time zone, so the text depends on
        // where the code runs; a missing value stays null.
        var localTime = GetValue(value, meta.Type)?.ToLocalTime();

        yield return new TemplateCommand<string>(GetPropertyName(parentName, meta.Name), !string.IsNullOrEmpty(meta.Format) ? localTime?.ToString(meta.Format) ?? string.Empty : localTime?.ToString() ?? string.Empty);
    }

    static IEnumerable<ITemplateCommand> GetMarkedListCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Type))
            throw new JsonMetaException("Meta data invalid");

        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        // A missing list becomes empty; otherwise each item goes through string.Format, so Format
        // '- {0}' turns 'a' into '- a'. The Select is deferred, so formatting happens only when
        // the list command is enumerated.
        IEnumerable<string?> v = ((GetValue(value, meta.Type) as IEnumerable<string?>) ?? Array.Empty<string?>()).Select(x => string.IsNullOrEmpty(meta.Format) ? x : string.Format(meta.Format, x)); 
        // The list is named with the List wrapper, e.g. $List(Order.Items).
        yield return new TemplateMarkedListCommand(GetPropertyName(parentName, meta.Name, "List"), v);
    }

    static IEnumerable<ITemplateCommand> GetGroupCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (!meta.SubType.HasValue)
            throw new JsonMetaException($"Property 'subType' not defined for '{meta.Name}'");

        IEnumerable<JsonTemplateValue> subMeta = meta.SubType.Value.EnumerateArray().Select(x => GetMeta(x));
        
        foreach (JsonTemplateValue v in subMeta)
        {
            if (string.IsNullOrEmpty(v.Type))
                throw new JsonMetaException("Meta data invalid");

            value.TryGetProperty(v.Name!, out JsonElement valueElement);
            foreach (var command in GetHandler(v.Type, v, valueElement, meta.Name == null ? null : GetPropertyName(parentName, meta.Name)))
                yield return command;
        }
    }

    /// <summary>
    /// Builds one table command named $Table(path) whose columns are RowNum followed by the subType
    /// entries in order; rows come from the data array.
    /// </summary>
    static IEnumerable<ITemplateCommand> GetTableCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        if (!meta.SubType.HasValue)
            throw new JsonMetaException($"Property 'subType' not defined for '{meta.Name}'");

        // A required table needs at least one row; GetArrayLength expects value to be a JSON
        // array.
        if (meta.IsRequired && value.GetArrayLength() < 1)
            throw new JsonDataException($"Table '{GetPropertyName(parentName, meta.Name, "Table")}' required, but empty");

        TemplateTableCommand table = new(GetPropertyName(parentName, meta.Name, "Table"));
        table.AddColumn("RowNum");

        List<JsonTemplateValue> columnsMeta = new();
        foreach (JsonTemplateValue columnMeta in meta.SubType.Value.EnumerateArray().Select(x => GetMeta(x)))
        {
            if (string.IsNullOrEmpty(columnMeta.Name))
                throw new JsonMetaException($"One column of table '{GetPropertyName(parentName, meta.Name)}' created without name");
            
            // Column names carry neither the parent path nor a wrapper, so 'amount' becomes
            // 'Amount'.
            table.AddColumn(GetPropertyName(null, columnMeta.Name));
            columnsMeta.Add(columnMeta);
        }
        
        int rowNum = 0;
        // Non-array data leaves the table with its columns but no rows.
        if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement dataRow in value.EnumerateArray())
            {
                // RowNum is 1-based, and each row's values are passed in the same order as the
                // columns were added.
                table.AddOrSetValue(new TemplateCommand<string>("RowNum", (rowNum + 1).ToString()));
                foreach (var columnMeta in columnsMeta)
                {
                    // Column types are checked only here, per row, so an untyped column passes
                    // when there are no rows.
                    if (string.IsNullOrEmpty(columnMeta.Name) || string.IsNullOrEmpty(columnMeta.Type))
                        throw new JsonMetaException($"Invalid column meta in table {table.Name}");


                    dataRow.TryGetProperty(columnMeta.Name, out JsonElement valueElement);
                    // A missing property and an explicit JSON null both count as absent; optional
                    // columns fall back to an empty string.
                    if (columnMeta.IsRequired && (valueElement.ValueKind == JsonValueKind.Undefined || valueElement.ValueKind == JsonValueKind.Null))
                        throw new JsonDataException($"Required value '{GetPropertyName(parentName, columnMeta.Name)}' not found in table '{GetPropertyName(parentName, meta.Name)}'");

                    table.AddOrSetValue(new TemplateCommand<string>(GetPropertyName(null, columnMeta.Name), GetStringValue(valueElement, columnMeta.Type, columnMeta.Format)));
                }
                rowNum++;
            }
        }
        
        yield return table;
    }

    /// <summary>
    /// The data object's 'selectedOption' string names the chosen option; every option gets a
    /// $Optional(path.Option) flag, and only the chosen option's fields are expanded.
    /// </summary>
    static IEnumerable<ITemplateCommand> GetOptionalCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        if (!meta.SubType.HasValue)
            throw new JsonMetaException($"Property 'subType' not defined for '{meta.Name}'");

        if (meta.SubType.Value.ValueKind != JsonValueKind.Array)
            throw new JsonMetaException($"Optional value '{GetPropertyName(parentName, meta.Name)}' incorrect");

        // The data must be an object, so a missing optional value is reported as not selected.
        if(value.ValueKind != JsonValueKind.Object)
            throw new JsonDataException($"Optional value '{GetPropertyName(parentName, meta.Name)}' not selected");
        // From here parentName holds this node's full path, so option flags and their children
        // nest beneath it.
        parentName = GetPropertyName(parentName, meta.Name);

        // A missing or non-string selectedOption becomes null, which matches no option, so every
        // flag is false and no child commands follow.
        value.TryGetProperty("selectedOption", out JsonElement selected);
        var selectedOption = selected.ValueKind == JsonValueKind.String ? selected.GetString() : null;

        IEnumerable<JsonTemplateValue> metadata = meta.SubType.Value.EnumerateArray().Select(x => GetMeta(x));
        foreach (JsonTemplateValue val in metadata)
        {
            if (string.IsNullOrEmpty(val.Name))
                throw new JsonMetaException($"Property 'name' not defined for optional value '{parentName}.{val.Name}'");

            if (!val.SubType.HasValue)
                throw new JsonMetaException($"Optional value '{parentName}.{val.Name}' has invalid meta");
            
            if (val.Name != selectedOption)
            {
                yield return new TemplateCommand<bool>(GetPropertyName(parentName, val.Name, "Optional"), false);
                continue;
            }

            yield return new TemplateCommand<bool>(GetPropertyName(parentName, val.Name, "Optional"), true);

            value.TryGetProperty(selectedOption, out JsonElement subData);
            if (subData.ValueKind != JsonValueKind.Object)
                throw new JsonDataException($"Invalid option object");

            // Field values come from the selected option's 'subType' object: with node 'payment',
            // selectedOption 'card' and data {"card":{"subType":{"number":"1"}}}, the Card flag is
            // true and a string command Payment.Card.Number follows.
            subData.TryGetProperty("subType", out JsonElement subMeta);
            if (subMeta.ValueKind != JsonValueKind.Object)
                throw new JsonDataException($"Invalid option object");

            IEnumerable<JsonTemplateValue> subMetadata = val.SubType.Value.EnumerateArray().Select(x => GetMeta(x));
            foreach (var v in subMetadata)
            {
                if (string.IsNullOrEmpty(v.Type))
                    throw new JsonMetaException("Meta data invalid");
                subMeta.TryGetProperty(v.Name!, out JsonElement valueElement);
                foreach (var command in GetHandler(v.Type, v, valueElement, GetPropertyName(parentName, val.Name)))
                    yield return command;
            }
        }
    }

    /// <summary>
    /// Deserializes the data case-insensitively into SphereUser, lets the builder produce commands,
    /// and re-emits each under this node's path.
    /// </summary>
    static IEnumerable<ITemplateCommand> GetSphereUserCommands(JsonTemplateValue meta, JsonElement value, string? parentName)
    {
        if (string.IsNullOrEmpty(meta.Name))
            throw new JsonMetaException($"Property 'name' not defined for type '{meta.Type}'");

        parentName = GetPropertyName(parentName, meta.Name);

        SphereUser? sphereUser = JsonSerializer.Deserialize<SphereUser>(value.GetRawText(), new JsonSerializerOptions{ PropertyNameCaseInsensitive = true});
        IEnumerable<ITemplateCommand> commands = TemplateCommandsBuilderFactory.CreateBuilder(sphereUser!).GetCommands();

        // Each builder parameter must be a string or null, since the cast throws for other types;
        // 'email' under 'signer' becomes 'Signer.Email'.
        foreach (var command in commands)
            yield return new TemplateCommand<string>(GetPropertyName(parentName, command.Name), (string)command.Parameter!);
    }
    #endregion

    #region GetValue
    /// <summary>
    /// Produces [$Param(]parent.Prop[)] with the first letter upper-cased:
    /// ('Contract','signed','Optional') gives '$Optional(Contract.Signed)' and (null,'amount')
    /// gives 'Amount'. propName must be non-empty, since its first character is indexed.
    /// </summary>
    static string GetPropertyName(string? parentName, string propName, string? paramName = null)
        => $"{(paramName == null ? "" : "$" + paramName + "(")}{parentName}{(parentName == null ? "" : ".")}{char.ToUpper(propName[0])}{propName[1..]}{(paramName == null ? "" : ")")}";

    /// <summary>
    /// Metadata keys are matched case-insensitively, so 'subType' and 'SubType' both bind.
    /// </summary>
    static JsonTemplateValue GetMeta(JsonElement element)
        => JsonSerializer.Deserialize<JsonTemplateValue>(element.GetRawText(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    static dynamic? GetValue(JsonElement element, string type)
    {
        // Missing and JSON null both map to null, which callers turn into defaults such as false
        // or an empty string.
        if (element.ValueKind == JsonValueKind.Undefined || element.ValueKind == JsonValueKind.Null)
            return null;

        // Each getter requires the matching JSON kind, and a wrong kind or an out-of-range number,
        // such as 300 for byte, makes it throw. The dynamic result lets callers reach
        // type-specific ToString overloads.
        return type.ToLower() switch
        {
            "bool" => element.GetBoolean(),
            "byte" => element.GetByte(),
            "int16" => element.GetInt16(),
            "int32" => element.GetInt32(),
            "int64" => element.GetInt64(),
            "float" => element.GetSingle(),
            "double" => element.GetDouble(),
            "string" => element.GetString(),
            "date" => element.GetDateTime(),
            "string[]" => element.EnumerateArray().Select(x => x.GetString()).ToArray(),
            _ => throw new NotImplementedException($"'{type}' type not implemented")
        };
    }

    /// <summary>
    /// ToString(format) is bound at run time on the value's actual type, so int32 1500 with 'D6'
    /// gives '001500'; a null value gives an empty string.
    /// </summary>
    static string GetStringValue(JsonElement element, string type, string? format)
        => (string)(!string.IsNullOrEmpty(format) ? GetValue(element, type)?.ToString(format) ?? string.Empty : GetValue(element, type)?.ToString() ?? string.Empty);
    #endregion
}
