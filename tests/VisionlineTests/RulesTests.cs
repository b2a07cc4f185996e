/*
 * Checks the plug-in's standalone rules without a lock server: date parsing, guest detection for
 * users and cards, duplicable ids, enum display labels and command data round trips. Every input
 * is built in memory. These range from host User records with custom fields to a plug-in
 * description used without Initialize.
 */
using System;
using System.ComponentModel;
using IR.Integriti.DbObjects;
using VisionlineCommon;
using VisionlineImportPlugin;
using VisionlineImportPlugin.PluginDescription;
using Xunit;

namespace VisionlineTests
{
    public class RulesTests
    {
        [Fact]
        public void DatesParseInBothFormsAndBadTextGivesMinValue()
        {
            // Two forms parse: the compact form with no separators and no seconds, and the dashed
            // form with seconds. A day-first date and null both give DateTime.MinValue rather than
            // throwing.
            Assert.Equal(new DateTime(2024, 1, 15, 9, 30, 0), Util.ConvertStringToDateTime("20240115T0930"));
            Assert.Equal(new DateTime(2024, 1, 15, 9, 30, 5), Util.ConvertStringToDateTime("2024-01-15T09:30:05"));
            Assert.Equal(DateTime.MinValue, Util.ConvertStringToDateTime("15/01/2024"));
            Assert.Equal(DateTime.MinValue, Util.ConvertStringToDateTime(null));
        }

        [Fact]
        public void GuestUsersAreKnownByHardwareIdOrFlag()
        {
            var hardwareGuest = new User();
            hardwareGuest.CustomFields[DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME] = "ISC-4003-N-7";
            var flaggedGuest = new User();
            flaggedGuest.CustomFields[DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME] = "jsmith";
            flaggedGuest.CustomFields[DatabaseManager.VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME] = true;
            var textFlag = new User();
            textFlag.CustomFields[DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME] = "jsmith";
            textFlag.CustomFields[DatabaseManager.VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME] = "true";

            Assert.True(Util.IsIntegUserGuest(hardwareGuest));
            Assert.True(Util.IsIntegUserGuest(flaggedGuest));
            Assert.False(Util.IsIntegUserGuest(textFlag));
            Assert.False(Util.IsIntegUserGuest(new User()));
        }

        [Fact]
        public void GuestCardsHaveAGuestOperation()
        {
            // One lowercase "guest" operation among others marks a guest card, while "Guest" with
            // a capital letter does not.
            var guest = new VisionlineCard { doorOperations = new System.Collections.Generic.List<VisionlineDoorOperation> { new VisionlineDoorOperation { operation = "staff" }, new VisionlineDoorOperation { operation = "guest" } } };
            var staff = new VisionlineCard { doorOperations = new System.Collections.Generic.List<VisionlineDoorOperation> { new VisionlineDoorOperation { operation = "Guest" } } };

            Assert.True(Util.IsGuestCard(guest));
            Assert.False(Util.IsGuestCard(staff));
        }

        [Fact]
        public void DuplicableIdsGetTheCardIdAppended()
        {
            // Ids of this form, whatever their case, count as duplicable, and so does blank text.
            // For such ids GetUserCacheId appends a dash and the card id, while other ids pass
            // through unchanged. GenerateVisionlineId gives null for a null id.
            Assert.True(Util.IsDuplicableId("isc-1003-n"));
            Assert.True(Util.IsDuplicableId(" "));
            Assert.False(Util.IsDuplicableId("jsmith"));
            Assert.Equal("ISC-4003-N-C7", DatabaseManager.GetUserCacheId("ISC-4003-N", "C7"));
            Assert.Equal("jsmith", DatabaseManager.GetUserCacheId("jsmith", "C7"));
            Assert.Null(Util.GenerateVisionlineId(null, "C7"));
        }

        [Fact]
        public void EnumLabelsGoOutAndComeBack()
        {
            // The converters turn enum values into spaced labels. For BitShift both the label and
            // the bare name convert back, and combined ParityBitLocation flags show as "Both".
            var converter = TypeDescriptor.GetConverter(typeof(BitShift));
            Assert.Equal("Shift Left", converter.ConvertToString(BitShift.Left));
            Assert.Equal(BitShift.Right, converter.ConvertFromString("Shift Right"));
            Assert.Equal(BitShift.Right, converter.ConvertFromString("Right"));

            var guestOptions = TypeDescriptor.GetConverter(typeof(GuestDeleteOptions));
            Assert.Equal("Only Delete At Start-up", guestOptions.ConvertToString(GuestDeleteOptions.OnlyAtStartup));
            Assert.Equal(GuestDeleteOptions.NeverDelete, guestOptions.ConvertFromString("Never Delete"));
            Assert.Equal("Both", TypeDescriptor.GetConverter(typeof(ParityBitLocation)).ConvertToString(ParityBitLocation.Left | ParityBitLocation.Right));
        }

        [Fact]
        public void CommandDataSurvivesSerializationAsItsOwnType()
        {
            var plugin = new VisionlineImportPluginDescription();
            // GetCommand with no serialized data gives a blank object of the command's own type,
            // which is then filled and serialized.
            var data = (VisionlineStandOpenCommandData)plugin.GetCommand(4, null);
            data.DoorId = "101";
            data.OpenTime = new DateTime(2026, 12, 24, 18, 0, 0);

            // Given the serialized text, GetCommand rebuilds the same concrete type with its door
            // id and open time intact.
            var back = plugin.GetCommand(4, plugin.SerializePluginObject(data));

            var standOpen = Assert.IsType<VisionlineStandOpenCommandData>(back);
            Assert.Equal("101", standOpen.DoorId);
            Assert.Equal(data.OpenTime, standOpen.OpenTime);
            Assert.IsType<VisionlineEmergencyOpenCommandData>(plugin.GetCommand(2, null));
            // An unknown command id gives null, and SerializePluginObject gives null for an object
            // that is not command data.
            Assert.Null(plugin.GetCommand(9, null));
            Assert.Null(plugin.SerializePluginObject("text"));
        }
    }
}
