/*
 * Gives derived services a typed JSON layer over an IDistributedCache. GetEntry reads bytes and
 * deserializes them, SetEntry serializes a value to a string and stores it, and RemoveEntry drops
 * a key. Every write gets fresh expiry options and serializer settings from the two static
 * properties, and the nested CacheKeys builders give readers and writers of one item the same key.
 * SetEntry never stores default values, so a default result from GetEntry means the key was absent
 * or had expired.
 */
using System;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Distributed;

namespace Pelrinor.Sphere.Api.Main.Services
{
    public class CacheService
    {
        private readonly IDistributedCache _cache;

        /// <summary>
        /// The constructor is protected, so this class is only used as a base that derived services
        /// build with the shared cache.
        /// </summary>
        protected CacheService(IDistributedCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// Returns default(T) when the key is missing. Otherwise it deserializes the UTF-8 bytes
        /// written by SetStringAsync with the same options used for writing, so camel-case names
        /// round-trip.
        /// </summary>
        protected async Task<T> GetEntry<T>(string key, CancellationToken ct = default)
        {
            var value = await _cache.GetAsync(key, ct);

            return value != null ? JsonSerializer.Deserialize<T>(value, JsonOptions) : default;
        }

        protected async Task SetEntry<T>(string key, T value)
        {
            // Skips the write for an empty key, a null value or a value equal to default(T), such
            // as 0 for an int or false for a bool. Such values are never cached and read back as a
            // miss.
            if (!string.IsNullOrEmpty(key) && value != null && !value.Equals(default(T)))
            {
                await _cache.SetStringAsync(key, JsonSerializer.Serialize(value, JsonOptions), CacheOptions);
            }
        }

        protected async Task RemoveEntry(string key)
        {
            await _cache.RemoveAsync(key);
        }

        private static DistributedCacheEntryOptions CacheOptions
        {
            get
            {
                var options = new DistributedCacheEntryOptions();

                // The options are built anew on each write, so the absolute limit is always the
                // UTC midnight that follows the write. A write at 14:30 UTC adds a day to get
                // 14:30 tomorrow, and .Date cuts that to 00:00 tomorrow.
                var time = DateTime.UtcNow;

                time = time.AddDays(1);
                options.AbsoluteExpiration = time.Date;
                // Within that limit, an entry also lapses after five hours without access,
                // whichever comes first.
                options.SlidingExpiration = TimeSpan.FromHours(5);

                return options;
            }
        }

        /// <summary>
        /// Camel-case names on write, case-insensitive names on read; nulls are left out and
        /// non-ASCII text is written without escaping. A navigation back to an entity already being
        /// written (news -> its role -> the news) is left out, so entities with children can be stored.
        /// </summary>
        private static JsonSerializerOptions JsonOptions => new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All)
        };

        protected static class CacheKeys
        {
            public static string Dictionaries => "dictionaries";

            public static string AppSettings => "settings";

            public static string PartnerByUid(Guid partnerUid) => $"partner:{partnerUid}";

            public static string PartnerUidById(int partnerId) => $"partner:{partnerId}:uid";

            public static string PartnerUsersUidsByPartnerUid(Guid partnerUid) => $"partner:{partnerUid}:users";

            public static string PartnerUserByUid(Guid partnerUserUid) => $"partneruser:{partnerUserUid}";

            public static string PartnerUserUidById(int partnerUserId) => $"partneruser:{partnerUserId}:uid";

            public static string NewsById(int newsId) => $"news:{newsId}";

            public static string SubstitutionsForUser(Guid userUid) => $"substitutions:foruser:{userUid}";

            public static string UserSubstitutions(Guid userUid) => $"substitutions:user:{userUid}";

            public static string UserByUid(Guid userUid) => $"user:{userUid}";

            /// <summary>
            /// The login is lower-cased and trimmed, so " Bob" and "bob" share one key. A null
            /// login yields "user::uid".
            /// </summary>
            public static string UserUidByLogin(string userLogin) => $"user:{userLogin?.ToLower().Trim()}:uid";

            public static string DocNumerationCounters => "docNumerationCounters";

            public static string DocNumerationTemplates => "docNumerationTemplates";

            public static string DocNumerationCounterById(int id) => $"docNumerationCounters:{id}";

            public static string DocNumerationTemplateById(int id) => $"docNumerationTemplates:{id}";

            public static string OpenApiKey(int keyId) => $"open-api-key:{keyId}";

            public static string OpenApiKeyId(Guid keyUid) => $"open-api-key:{keyUid}:id";

            public static string ProductionCalendars => "productionCalendars";

            public static string DocRollUp(Guid userUid) => $"rollup:doc:user:{userUid}";

            public static string UserTaskRollUp(Guid userUid) => $"rollup:task:user:{userUid}";

            public static string DocumentTemplateById(int docTemplateId) => $"document-template:{docTemplateId}";
        }
    }
}
