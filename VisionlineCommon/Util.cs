/*
 * Static helpers for Visionline integration that convert date strings, read a user's Visionline ID
 * and guest status from Integriti custom fields, build custom-field keys and IDs, and classify
 * cards and IDs. The hardware model list is the one piece of shared state, used by both the guest
 * check and the duplicable-ID check.
 */
using IR.Integriti.DbObjects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace VisionlineCommon
{
    public static class Util
    {
        public const String VISIONLINE_DATETIME_FORMAT = "yyyyMMddTHHmm";
        /// <summary>
        /// Hardware model names: an ID that exactly matches one counts as duplicable, and an ID
        /// starting with one plus a dash marks a guest.
        /// </summary>
        static List<String> visHardware = new List<String> { "ISC-4003-N", "ISC-1003-N" };
        public static DateTime ConvertStringToDateTime(string dateTimeString)
        {
            DateTime dateTimeValue;
            // Accepts either the dashed form or the compact format; any other input gives
            // DateTime.MinValue instead of throwing.
            if (DateTime.TryParseExact(dateTimeString, new[] { "yyyy-MM-dd'T'HH:mm:ss", VISIONLINE_DATETIME_FORMAT },
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out dateTimeValue))
            {
                return dateTimeValue;
            }
            return DateTime.MinValue;
        }

        public static string ConvertDateTimeToCompatibleString(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static String GetVisionlineId(User user)
        {
            return user.GetCustomFieldValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME) as string;
        }

        public static bool IsIntegUserGuest(User user)
        {
            var visId = user.GetCustomFieldValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME) as string;

            // Guests include users whose ID is a hardware model followed by a dash, such as
            // "ISC-4003-N-7". A user with no ID string is left to the guest flag below.
            if (visId != null && visHardware.Any(h => visId.StartsWith(h + "-")))
                return true;

            var guestValue = user.GetCustomFieldValue(DatabaseManager.VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME);

            // Only a boxed true counts, so a missing or non-bool value gives false.
            return guestValue is bool && (bool)guestValue;
        }

        public static string CustomFieldKeyIdentifierFromName(string cfName)
        {
            // For example, "Visionline ID" becomes "cf:id:Visionline+ID".
            return "cf:id:" + cfName.Replace(" ", "+");
        }

        /// <summary>
        /// Check if the card is a guest card
        /// </summary>
        public static bool IsGuestCard(VisionlineCard card)
        {
            // An empty operation list gives false.
            return card.doorOperations.Any(operation => operation.IsGuestOperation);
        }

        public static bool IsDuplicableId(String visId)
        {
            // Blank IDs count as duplicable; otherwise only a case-insensitive exact match with a
            // model name does.
            if (!String.IsNullOrWhiteSpace(visId))
            {
                return visHardware.Any(hardware => String.Equals(visId, hardware, StringComparison.OrdinalIgnoreCase));
            }
            return true;
        }

        public static string GenerateVisionlineId(string cardHolder, string cardId)
        {
            // A null or empty holder is returned unchanged. Otherwise "ISC-4003-N" with card "7"
            // gives "ISC-4003-N-7", which IsIntegUserGuest treats as a guest.
            if (String.IsNullOrEmpty(cardHolder))
                return cardHolder;

            return String.Format("{0}-{1}", cardHolder, cardId);
        }
    }
}
