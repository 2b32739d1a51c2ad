/*
 * Labor protection template kinds; PmoReferral is zero, the enum default.
 */
namespace Pelrinor.Sphere.Api.Data.DocumentTemplates.Models.TemplateModels.PmoPso
{
    public enum LaborProtectionTemplateTypeEnum
    {
        PmoReferral = 0,
    }
}
