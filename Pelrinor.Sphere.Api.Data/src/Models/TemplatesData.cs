/*
 * Maps stored template data and converts it both ways with JsonTemplateData. Reading parses the
 * TemplateData text into a JsonElement, and writing turns the element back into its raw JSON text.
 * Both directions copy Id, TemplateId, author, creation date, document version Uid and the data
 * itself, and neither sets the Template navigation.
 */
using Pelrinor.Sphere.Api.Data.DocumentTemplates.Json;
using System;
using System.Text.Json;

#nullable disable

namespace Pelrinor.Sphere.Api.Data.Models
{
    /// <summary>
    /// Данные шаблонов документов
    /// </summary>
    public partial class TemplatesData
    {
        public static implicit operator JsonTemplateData(TemplatesData templateData)
        {
            // A null source gives null rather than an empty object.
            if (templateData == null) return null;
            JsonElement tdata;
            // Unlike the Templates conversion, there is no fallback for empty text: null throws
            // ArgumentNullException, and empty or malformed text throws JsonException.
            using (var json = JsonDocument.Parse(templateData.TemplateData))
            {
                // The element is cloned so it outlives the JsonDocument disposed at the end of the
                // block.
                tdata = json.RootElement.Clone();
            }
            return new()
            {
                Id = templateData.Id,
                TemplateData = tdata,
                AuthorUid = templateData.AuthorUid,
                DateCreate = templateData.DateCreate,
                DocumentVersUid = templateData.DocumentVersUid,
                TemplateId = templateData.TemplateId
            };
        }

        /// <summary>
        /// Неявный метод конвертации сущности JsonTemplateData в сущность транслируемую в базу данных (PG DB)
        /// </summary>
        /// <param name="templateData"></param>
        public static implicit operator TemplatesData(JsonTemplateData templateData)
        {
            // There is no null check here, so templateData must not be null or the member reads
            // throw NullReferenceException; the element is stored as its raw JSON text.
            TemplatesData td = new()
            {
                Id = templateData.Id,
                TemplateData = templateData.TemplateData.Clone().GetRawText(),
                AuthorUid = templateData.AuthorUid,
                DateCreate = templateData.DateCreate,
                DocumentVersUid = templateData.DocumentVersUid,
                TemplateId = templateData.TemplateId
            };
            return td;
        }

        public int Id { get; set; }
        public int TemplateId { get; set; }
        public DateTime DateCreate { get; set; }
        public Guid AuthorUid { get; set; }
        public Guid? DocumentVersUid { get; set; }
        public string TemplateData { get; set; }

        public virtual Templates Template { get; set; }
    }
}
