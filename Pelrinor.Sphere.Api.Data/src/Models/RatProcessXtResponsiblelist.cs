/*
 * Stores one process-level responsible, tied to its process through ProcUid and the ProcU
 * navigation, and casts explicitly to its view form.
 */
namespace Pelrinor.Sphere.Api.Data.Models
{
    public class RatProcessXtResponsiblelist
    {
        public Guid Uid { get; set; }

        public Guid ProcUid { get; set; }

        public Guid ResponsibleUid { get; set; }

        public string? DisplayTxt { get; set; }

        public bool? IsNotify { get; set; }

        public virtual RatProcess? ProcU { get; set; }

        #region Convert

        /// <summary>
        /// The ProcU navigation is not copied, so the view carries only the keys, text and flag.
        /// </summary>
        public static explicit operator RatProcessXtResponsiblelistView(RatProcessXtResponsiblelist resp)
        {
            return new RatProcessXtResponsiblelistView
            {
                DisplayTxt = resp.DisplayTxt,
                IsNotify = resp.IsNotify,
                ProcUid = resp.ProcUid,
                ResponsibleUid = resp.ResponsibleUid,
                Uid = resp.Uid
            };
        }

        #endregion
    }
}
