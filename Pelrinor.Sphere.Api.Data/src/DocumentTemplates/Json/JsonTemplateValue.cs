/*
 * Mutable descriptor of one template field implementing ITemplateValue, with every property
 * publicly settable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;

public class JsonTemplateValue : ITemplateValue
{
    public string Name { get; set; }

    public bool IsRequired { get; set; }

    public bool ReadOnly { get; set; }

    public string Type { get; set; }

    /// <summary>
    /// Held as a raw nullable JsonElement, so its JSON shape is not interpreted here.
    /// </summary>
    public JsonElement? SubType { get; set; }

    public string Format { get; set; }

    public string Comment { get; set; }
}
