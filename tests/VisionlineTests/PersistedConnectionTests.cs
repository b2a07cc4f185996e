/*
 * Drives the Visionline plug-in against the shared lock server fixture, with one TestHost per test
 * aimed at the server's port and, optionally, adjusted connection settings. Tests of the live
 * connection go through Begin and stop the persisted connection in finally. The rest take details
 * from Connected and call the importer or ProcessCardChangeEvent directly. The server keeps its
 * data in memory for the whole class, so a card encoded or a fault set in one test is still there
 * for the next. Expected names and numbers come from its lockserver.json.
 */
using System.Collections.Generic;
using System.Linq;
using IR.Integration.Util;
using IR.Integriti.DbObjects;
using VisionlineCommon;
using VisionlineImportPlugin;
using VisionlineImportPlugin.General;
using VisionlineImportPlugin.PluginDescription;
using Xunit;

namespace VisionlineTests
{
    public class PersistedConnectionTests : IClassFixture<LockServerFixture>
    {
        private readonly LockServerFixture server;

        public PersistedConnectionTests(LockServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Gives cards as hex strings in sorted order, so tests can compare them regardless of
        /// order; card data bytes 0A 1B 2C 3D give "0A1B2C3D".
        /// </summary>
        private static string[] CardNumbers(User user) => user.Cards.Select(c => StreamConversion.ToHexString(c.CardData)).OrderBy(n => n).ToArray();

        /// <summary>
        /// Gives the names of the entities the user's permissions point at, sorted for the same
        /// reason.
        /// </summary>
        private static string[] Permissions(User user) => user.UserPermissions.Select(p => p.Entity.Name).OrderBy(n => n).ToArray();

        /// <summary>
        /// Registers the device before opening the persisted connection and fails at once unless
        /// the device reports Connected. The caller is then responsible for stopping the
        /// connection.
        /// </summary>
        private TestHost Begin(System.Action<ServerConnectionDetails> configure = null)
        {
            var host = new TestHost(server.Port, configure);
            host.Register();
            VisionlinePersistedConnection.BeginPersistedConnection(host.Device);
            Assert.Equal("Connected", host.Api.DeviceState(host.Device));
            return host;
        }

        [Fact]
        public void ConnectImportsUsersAndGuestsFromTheirCards()
        {
            var host = Begin();
            try
            {
                // Every expected value here is fixed by the server's data file, so editing that
                // file means editing these assertions.
                var john = host.User("jsmith");
                Assert.Equal("Smith", john.SecondName);
                Assert.Equal("Staff", john.PermissionGroup.Name);
                Assert.Equal(new[] { "0A1B2C3D" }, CardNumbers(john));
                Assert.Equal(new[] { "Door OFFICE" }, Permissions(john));
                Assert.Equal(new[] { "Door OFFICE", "Door STORE" }, Permissions(host.User("akhan")));

                var guest = host.User("ISC-4003-N-G1");
                Assert.True(Util.IsIntegUserGuest(guest));
                Assert.Equal("Guests", guest.PermissionGroup.Name);
                Assert.Equal(new[] { "Door 101", "Door POOL" }, Permissions(guest));
                Assert.Null(host.User("ISC-4003-N-G2"));
                Assert.True(host.Logged("3 User/Guests Imported from Visionline"));
            }
            finally
            {
                host.Plugin.StopPersistedConnection(host.Device.Id);
            }
        }

        [Fact]
        public void CardChangesOnTheServerUpdateTheHoldersCards()
        {
            var host = Begin();
            try
            {
                var service = server.Connect();
                // The server's encode command adds card N1 and hands it to each subscription that
                // asked for cards, so the plug-in only sees it through its callback. The holder
                // then has both the old and the new card, and gains Door 101 from the card's door
                // operation.
                VisionlineRequestManager.EncodeNewCard(service, "ENC1", new VisionlineCard
                {
                    id = "N1", cardHolder = "jsmith", startTime = "2026-01-01T00:00:00", expireTime = "2030-01-01T00:00:00",
                    serialNumbers = new List<string> { "0A00AA01" },
                    doorOperations = new List<VisionlineDoorOperation> { new VisionlineDoorOperation { operation = "staff", doors = new List<string> { "101" }, doorGroups = new List<string>() } },
                });
                Assert.True(TestHost.Eventually(() => CardNumbers(host.User("jsmith")).Length == 2));
                Assert.Contains("Door 101", Permissions(host.User("jsmith")));

                // Setting cancelled makes the server send a card change with status 0. Card N1
                // stays in the server's memory, cancelled, for the rest of the class.
                var card = VisionlineRequestManager.GetCard(service, "N1");
                card.cancelled = true;
                VisionlineRequestManager.UpdateCard(service, card);
                Assert.True(TestHost.Eventually(() => CardNumbers(host.User("jsmith")).SequenceEqual(new[] { "0A1B2C3D" })));
                Assert.True(host.Logged("Removed card '0A00AA01' from user jsmith"));
            }
            finally
            {
                host.Plugin.StopPersistedConnection(host.Device.Id);
            }
        }

        [Fact]
        public void LockEventsReachTheHostLog()
        {
            var host = Begin();
            try
            {
                // The lock event reaches only subscriptions listing code 1122, while the EMI line
                // reaches every subscription that asked for EMI events. Both arrive through the
                // callback, hence the waits.
                server.Type("event OFFICE 1122 C1");
                server.Type("emi 101 7");
                Assert.True(TestHost.Eventually(() => host.Logged("Door forced open: 1122: Event source(OFFICE)")));
                Assert.True(TestHost.Eventually(() => host.Logged("7 - : EMI event(LS1) - source(101)")));
            }
            finally
            {
                host.Plugin.StopPersistedConnection(host.Device.Id);
            }
        }

        [Fact]
        public void StopEndsTheListenerAndTheSubscription()
        {
            var host = Begin();
            // Waits for a heartbeat so that the connection is running before it is stopped.
            Assert.True(TestHost.Eventually(() => host.Logged("Processing heartbeat")));

            host.Plugin.StopPersistedConnection(host.Device.Id);

            Assert.Equal("Disconnected", host.Api.DeviceState(host.Device));
            Assert.False(VisionlinePersistedConnection.PersistedConnectionEnabled(host.Device.Id));
            Assert.True(TestHost.Eventually(() => host.Logged("The callback listener has stopped")));
            // The server prints how many subscriptions heard the EMI event. A count of 0 shows the
            // plug-in deleted its subscription, which only holds while every earlier test also
            // stopped its own.
            server.Type("emi 102 8");
            server.WaitFor("Lock 102 reports EMI event 8 to 0 subscriber(s)");
        }

        [Fact]
        public void CardChangesFollowTheStatusAndGuestFilters()
        {
            var statusFiltered = new TestHost(server.Port, s => s.ValidCardStatusChanges = "Valid");
            // Connected gives details without a persisted connection, so the change is handed in
            // directly after an initial import. With only Valid changes accepted, the Cancelled
            // change is skipped and jsmith keeps one card.
            var details = statusFiltered.Connected();
            VisionlineUserImporter.InitialImportUsers(details);
            VisionlinePersistedConnection.ProcessCardChangeEvent(new VisionlineCardCallback { cardNameID = "C1", status = CardStatusEnum.Cancelled, serialNumber = "0A1B2C3D" }, details);
            Assert.True(statusFiltered.Logged("Skipping processing of card change (C1=Cancelled:0A1B2C3D)"));
            Assert.Single(statusFiltered.User("jsmith").Cards);

            var guestsOff = new TestHost(server.Port, s => s.ProcessGuestCards = false);
            details = guestsOff.Connected();
            VisionlineUserImporter.InitialImportUsers(details);
            // With guest cards turned off, a cancel for guest card G1 leaves the guest's card in
            // place.
            VisionlinePersistedConnection.ProcessCardChangeEvent(new VisionlineCardCallback { cardNameID = "G1", status = CardStatusEnum.Cancelled, serialNumber = "0B000001" }, details);
            Assert.Single(guestsOff.User("ISC-4003-N-G1").Cards);

            // A card the server no longer has is taken off whoever holds its number.
            VisionlinePersistedConnection.ProcessCardChangeEvent(new VisionlineCardCallback { cardNameID = "GONE", status = CardStatusEnum.Discarded, serialNumber = "0A1B2C3E" }, details);
            Assert.Empty(guestsOff.User("akhan").Cards);
        }

        [Fact]
        public void AUserLeftWithoutCardsIsDeletedWhenSet()
        {
            var host = new TestHost(server.Port, s => s.CardRemovedAction = CardRemovedAction.DeleteUser);
            var details = host.Connected();
            VisionlineUserImporter.InitialImportUsers(details);

            // 0A1B2C3D is jsmith's only card, so removing it leaves no card and the DeleteUser
            // setting deletes the user.
            VisionlinePersistedConnection.ProcessCardChangeEvent(new VisionlineCardCallback { cardNameID = "GONE", status = CardStatusEnum.Discarded, serialNumber = "0A1B2C3D" }, details);

            Assert.Null(host.User("jsmith"));
            Assert.True(host.Logged("Deleted user jsmith"));
        }

        [Theory]
        [InlineData(GuestDeleteOptions.AlwaysDelete, false)]
        [InlineData(GuestDeleteOptions.NeverDelete, true)]
        public void GuestsNoCardHoldsAreDeletedUnlessNever(GuestDeleteOptions option, bool kept)
        {
            // This guest is saved beforehand with an id the server does not have. The import
            // deletes it with AlwaysDelete and keeps it with NeverDelete, while G1 from the server
            // is imported either way.
            var host = new TestHost(server.Port, s => s.GuestDeleteOption = option);
            var oldGuest = new User { Name = "old guest" };
            oldGuest.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME, "ISC-4003-N-OLD", IR.Integriti.DbObjects.CustomFieldDescriptors.FieldType.Text);
            host.Api.SaveEntity(oldGuest, "test");

            VisionlineUserImporter.InitialImportUsers(host.Connected());

            Assert.Equal(kept, host.User("ISC-4003-N-OLD") != null);
            Assert.NotNull(host.User("ISC-4003-N-G1"));
        }

        [Fact]
        public void UsersWithoutCardsLoseThemWhenSet()
        {
            var host = new TestHost(server.Port, s => s.RemoveUsersWithoutCards = true);
            // The id matches no member on the server. With RemoveUsersWithoutCards set, the import
            // strips the user's card but keeps the user.
            var leaver = new User { Name = "leaver" };
            leaver.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME, "gone", IR.Integriti.DbObjects.CustomFieldDescriptors.FieldType.Text);
            leaver.Cards.Add(new Card { CardData = new byte[] { 1, 2 } });
            host.Api.SaveEntity(leaver, "test");

            VisionlineUserImporter.InitialImportUsers(host.Connected());

            Assert.Empty(host.User("gone").Cards);
        }

        [Fact]
        public void ADoorThatCannotBeReadLeavesNoPartDoorListAndDeletesNoGuests()
        {
            var host = new TestHost(server.Port);
            var details = host.Connected();
            // While POOL is faulty, the server answers 500 to reads of that door and to card lists
            // filtered by it. Waiting for its printed reply makes sure the fault is in place
            // before the load, which must throw rather than return a partial door list.
            server.Type("fault POOL");
            server.WaitFor("Door POOL does not answer");
            Assert.ThrowsAny<System.Exception>(() => VisionlineUserImporter.LoadVisionlineDoors(details));
            server.Type("fault");
            server.WaitFor("Door POOL answers again");

            // Once the door answers again, the import gives G1 both doors.
            VisionlineUserImporter.InitialImportUsers(details);
            Assert.Equal(new[] { "Door 101", "Door POOL" }, Permissions(host.User("ISC-4003-N-G1")));

            // An import run while door 101 cannot be read must not delete guest G1, who holds a
            // card for that door.
            server.Type("fault 101");
            server.WaitFor("Door 101 does not answer");
            VisionlineUserImporter.InitialImportUsers(details);
            server.Type("fault");
            server.WaitFor("Door 101 answers again");
            Assert.NotNull(host.User("ISC-4003-N-G1"));
        }

        [Fact]
        public void AFailedPollPausesTheDeviceUntilTheServerIsBack()
        {
            // This test uses a server of its own, so killing it leaves the class fixture running.
            var own = new LockServerFixture();
            var host = new TestHost(own.Port);
            host.Register();
            VisionlinePersistedConnection.BeginPersistedConnection(host.Device);
            try
            {
                own.Dispose();
                // After the server dies the device goes Offline, while the persisted connection
                // stays enabled.
                Assert.True(TestHost.Eventually(() => host.Api.DeviceState(host.Device) == "Offline", 20));
                Assert.True(VisionlinePersistedConnection.PersistedConnectionEnabled(host.Device.Id));

                // A fresh server on the same port reloads its data and starts with no sessions,
                // and the device must come back Online without being restarted.
                own = new LockServerFixture(own.Port);
                Assert.True(TestHost.Eventually(() => host.Api.DeviceState(host.Device) == "Online", 40));
            }
            finally
            {
                host.Plugin.StopPersistedConnection(host.Device.Id);
                // By now own is the second fixture if the restart got that far; Dispose ignores a
                // process that has already stopped.
                own.Dispose();
            }
        }
    }
}
