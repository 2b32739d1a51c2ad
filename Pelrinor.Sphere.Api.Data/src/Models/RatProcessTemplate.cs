/*
 * Describes a process template with its responsibles and its steps, both held as view types and
 * both nullable. A template read without them carries null rather than an empty list.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessTemplate
    {
        public int Id { get; set; }

        public Guid? Uid { get; set; }

        public Guid? ParentUid { get; set; }

        public string? Name { get; set; }

        public string? Comment { get; set; }

        public string? ExtProperties { get; set; }

        public int? TypeId { get; set; }

        public int? PriorityId { get; set; }

        public List<RatProcessTemplateXtResponsiblelistView>? ResponsibleList { get; set; }

        public List<RatProcessTemplateXtStepView>? ListOfSteps { get; set; }
    }
}
