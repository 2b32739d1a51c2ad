/*
 * Maps a stored document template and converts it to JsonTemplate by parsing the Template text
 * into a JsonElement. The conversion copies seven fields; TemplateFilePath and TemplatesData are
 * not copied, and they are the two members that ClearPrivateData blanks.
 */
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using Pelrinor.Sphere.Api.Data.Interfaces;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Шаблоны документов
    /// </summary>
    public partial class Templates : IContainsPrivateData
    {
        /// <summary>
        /// This can only be called through an IContainsPrivateData reference.
        /// </summary>
        void IContainsPrivateData.ClearPrivateData()
        {
            TemplateFilePath = null;
            // The collection is set to null, not emptied, so later code must check for null before
            // enumerating it.
            TemplatesData = null;
        }

        public static implicit operator JsonTemplate(Templates template)
        {
            if (template == null) return null;

            JsonElement templateJson;

            // Null or empty text is parsed as the JSON literal null, so a Template of "" gives an
            // element of kind Null; malformed text throws JsonException.
            using (var json = JsonDocument.Parse(string.IsNullOrEmpty(template.Template) ? "null" : template.Template))
            {
                // Clone keeps the element usable after the using block disposes the JsonDocument.
                templateJson = json.RootElement.Clone();
            }

            return new()
            {
                Id = template.Id,
                Uid = template.Uid,
                Template = templateJson,
                DocSubType = template.DocSubType,
                DocType = template.DocType,
                IsEnabled = template.IsEnabled,
                Name = template.Name
            };
        }

        public Templates()
        {
            TemplatesData = new HashSet<TemplatesData>();
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public int? DocType { get; set; }
        public int? DocSubType { get; set; }
        public string Template { get; set; }
        public bool? IsEnabled { get; set; }
        public string TemplateFilePath { get; set; }
        public Guid Uid { get; set; }

        public virtual ICollection<TemplatesData> TemplatesData { get; set; }
    }
}
