/*
 * Represents a user record whose password is kept as a salted PBKDF2 hash in Pin, with the salt in
 * Salt, both as lowercase hex text. CreatePwdHash must run once while Pin still holds the plain
 * password: it draws a fresh salt and replaces Pin with the hash. CheckPwd later recomputes the
 * hash with that same salt and compares. Clearing private data through the interface sets both
 * values to null, after which CheckPwd returns false.
 */
using System.Security.Cryptography;
using System.Text;
using Pelrinor.Sphere.Api.Data.Interfaces;

namespace Pelrinor.Sphere.Api.Data.Models
{
    public class SecUser  : IContainsPrivateData
    {
        public int Id { get; set; }

        public Guid Uid { get; set; }

        public string? TabNum { get; set; }

        public string? Login { get; set; }

        public string? Pin { get; set; }

        public string? Lastname { get; set; }

        public string? Firstname { get; set; }

        public string? Middlename { get; set; }

        public DateTime? Datecontact { get; set; }

        public bool? IsActive { get; set; }

        public string? JobRole { get; set; }

        public string? Displaytxt { get; set; }

        public Guid DomainUid { get; set; }

        public Guid? ExternalUid { get; set; }

        public string? UserEmail { get; set; }

        public int? ArmType { get; set; }

        public DateTime? CreateDate { get; set; }

        public Guid? Creator { get; set; }

        public string? Note { get; set; }

        public string? DocId { get; set; }

        public string? Salt { get; set; }

        public bool ChangePassRequired { get; set; }

        /// <summary>
        /// Uid of the user's main organization.
        /// </summary>
        public Guid? MainOrg { get; set; }

        void IContainsPrivateData.ClearPrivateData()
        {
            Pin = null;
            Salt = null;
        }

        /// <summary>
        /// 32 random non-zero bytes become a 64-character salt. Running this again would hash the
        /// stored hash, so it belongs only where Pin has just been set to the plain password.
        /// </summary>
        public void CreatePwdHash()
        {
            var random = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetNonZeroBytes(random);
            }

            Salt = GetString(random);
            Pin = GetHash(Pin);
        }

        public bool CheckPwd(string pwd)
        {
            // Any empty input or missing stored value fails the check before any hashing is done.
            if (string.IsNullOrEmpty(pwd)
             || string.IsNullOrEmpty(Pin)
             || string.IsNullOrEmpty(Salt)) return false;

            return Pin == GetHash(pwd);
        }

        private string GetHash(string pwd)
        {
            // Uses PBKDF2 with SHA-256, 1000 iterations and a 64-byte output, so the stored hash
            // is 128 hex characters. The hex salt is first decoded back to its raw bytes.
            return GetString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(pwd),
                                                       GetBytes(Salt),
                                                       1000,
                                                       HashAlgorithmName.SHA256,
                                                       64));
        }

        private static string GetString(byte[] data)
        {
            // Each byte becomes two lowercase hex digits; for example, {0x0A, 0xFF} gives "0aff".
            return string.Join("",
                               data.Select(x => x.ToString("x2")
                                                 .ToLower()));
        }

        private static byte[] GetBytes(string data)
        {
            // Reads the string two characters at a time as hex, the inverse of GetString: "0aff"
            // gives {0x0A, 0xFF}. An odd trailing character is ignored.
            return Enumerable.Range(0, data.Length / 2)
                             .Select(x => Convert.ToByte(data.Substring(x * 2, 2), 16))
                             .ToArray();
        }
    }
}
