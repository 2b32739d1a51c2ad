/*
 * Process-level responsible in view form; RatProcView casts each of these back to the entity when
 * it is cast to RatProcess.
 */
using Pelrinor.Sphere.Api.Data.Models;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessXtResponsiblelistView
    {
        public Guid Uid { get; set; }

        public Guid? ProcUid { get; set; }

        public Guid? ResponsibleUid { get; set; }

        public string? DisplayTxt { get; set; }

        public bool? IsNotify { get; set; }
        
        /// <summary>
        /// The entity's keys are not nullable, so a missing ProcUid or ResponsibleUid becomes
        /// Guid.Empty instead of null.
        /// </summary>
        public static explicit operator RatProcessXtResponsiblelist(RatProcessXtResponsiblelistView view)
        {
            return new RatProcessXtResponsiblelist
            {
                DisplayTxt = view.DisplayTxt,
                IsNotify = view.IsNotify,
                ProcUid = view.ProcUid ?? Guid.Empty,
                ResponsibleUid = view.ResponsibleUid ?? Guid.Empty,
                Uid = view.Uid
            };
        }
    }
}
