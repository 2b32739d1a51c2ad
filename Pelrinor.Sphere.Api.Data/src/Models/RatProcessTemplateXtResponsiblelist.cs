/*
 * Stores one responsible of a process template. It is built from its view type by an explicit cast
 * that copies the four properties one to one, with no defaults applied.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessTemplateXtResponsiblelist
    {
        public Guid Uid { get; set; }

        public Guid? TemplUid { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public bool? IsNotify { get; set; }

        public static explicit operator RatProcessTemplateXtResponsiblelist(RatProcessTemplateXtResponsiblelistView v)
        {
            return new RatProcessTemplateXtResponsiblelist
            {
                Uid = v.Uid,
                IsNotify = v.IsNotify,
                ResponsibleUid = v.ResponsibleUid,
                TemplUid = v.TemplUid
            };
        }
    }
}
