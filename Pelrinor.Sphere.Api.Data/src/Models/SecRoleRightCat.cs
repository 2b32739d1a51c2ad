/*
 * Holds a 64-bit Mask and converts it to and from Rules, a dictionary of flags keyed by bit
 * position as text. CreateRules expands Mask into Rules, and CreateMask packs Rules back into
 * Mask.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecRoleRightCat
    {
        public int Id { get; set; }

        public int? CatId { get; set; }

        public long? Mask { get; set; }

        [NotMapped]
        public Dictionary<string, bool>? Rules { get; set; }

        public bool IsDeny { get; set; }

        public Guid? RoleUid { get; set; }

        /// <summary>
        /// Rebuilds Rules from scratch with keys "0" to "62", so bit 63 is never represented; a
        /// null Mask leaves Rules empty. Example: Mask 5 gives "0" and "2" true and every other key
        /// false.
        /// </summary>
        public void CreateRules()
        {
            if (Rules == null)
            {
                Rules = new Dictionary<string, bool>();
            }

            Rules.Clear();
            if (Mask == null) return;
            for (var i = 0; i < 63; i++)
            {
                Rules.Add(i.ToString(), (Mask & (1L << i)) > 0);
            }
        }

        /// <summary>
        /// Only true entries set bits, and a null Rules leaves Mask unchanged. A key that is not an
        /// integer raises InvalidOperationException, wrapping the parse error. Example:
        /// {"0":true,"2":true} packs to 5.
        /// </summary>
        public void CreateMask()
        {
            if (Rules == null) return;
            Mask = 0;

            var listRules = Rules.Where(x => x.Value);

            foreach (var item in listRules)
            {
                try
                {
                    Mask |= 1L << int.Parse(item.Key);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException($"Ошибка чтения ключа в списке правил. \"{item.Key}\" не удалось привести к типу Int32?", e);
                }
            }
        }
    }
}
