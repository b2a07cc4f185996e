/*
 * Wraps the host API passed to the constructor and turns the host's entity lists into lookups for
 * the import: the first site and card template, users keyed by their Visionline id custom field,
 * and entities, cards or users matched by id or card bytes. Every lookup calls GetEntities again
 * and scans the list in order, so no result is kept between calls. Saves and deletes go straight
 * to the API.
 */
using System.Collections.Generic;
using System.Linq;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;

namespace VisionlineCommon
{
    /// <summary>
    /// Reads and edits the host's records on behalf of the Visionline import.
    /// </summary>
    public class DatabaseManager
    {
        /// <summary>
        /// GetEntityWithVisionlineId reads this field as a string, so a value stored as another
        /// type never matches a non-null id.
        /// </summary>
        public const string VISIONLINE_ID_CUSTOM_FIELD_NAME = "Visionline Id";
        public const string VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME = "Visionline Is Guest";

        private IApi api;

        public DatabaseManager(IApi api)
        {
            this.api = api;
        }

        /// <summary>
        /// This is null when the host has no sites. Otherwise it is whichever site GetEntities
        /// lists first.
        /// </summary>
        public Site VisionlineSite => api.GetEntities<Site>().FirstOrDefault();

        public CardTemplate DefaultCardTemplate => api.GetEntities<CardTemplate>().FirstOrDefault();

        /// <summary>
        /// The host's users that carry a Visionline id, keyed by it.
        /// </summary>
        public Dictionary<string, User> GetIntegritiUserCache()
        {
            // Users whose id is null, empty or whitespace are left out. When two users share an
            // id, the later one in list order replaces the earlier one.
            var users = new Dictionary<string, User>();
            foreach (var user in api.GetEntities<User>())
            {
                var visId = Util.GetVisionlineId(user);
                if (!string.IsNullOrWhiteSpace(visId))
                {
                    users[visId] = user;
                }
            }
            return users;
        }

        public T GetEntityWithVisionlineId<T>(string visionlineId) where T : Entity
        {
            return api.GetEntities<T>().FirstOrDefault(e => e.GetCustomFieldValue(VISIONLINE_ID_CUSTOM_FIELD_NAME) as string == visionlineId);
        }

        public Card GetCard(byte[] cardData)
        {
            // SequenceEqual matches only when both arrays have the same length and the same bytes
            // in the same order.
            return api.GetEntities<Card>().FirstOrDefault(c => c.CardData.SequenceEqual(cardData));
        }

        public User GetUserFromCardKey(byte[] cardKey)
        {
            // If the same card bytes sit on two users, the first user in list order is returned.
            return api.GetEntities<User>().FirstOrDefault(u => u.Cards.Any(c => c.CardData.SequenceEqual(cardKey)));
        }

        public void EditEntity(Entity entity, string reason)
        {
            api.SaveEntity(entity, reason);
        }

        public void DeleteEntity(Entity entity)
        {
            api.DeleteEntity(entity);
        }

        public void EndConnection()
        {
            // Once the API is cleared, any later lookup, save or delete throws
            // NullReferenceException.
            api = null;
        }

        public static string GetUserCacheId(string cardHolder, string cardId)
        {
            // When Util.IsDuplicableId accepts the holder, the key is built from both the holder
            // and the card id. Otherwise the holder alone is the key, so all of that holder's
            // cards share one key.
            return Util.IsDuplicableId(cardHolder) ? Util.GenerateVisionlineId(cardHolder, cardId) : cardHolder;
        }
    }
}
