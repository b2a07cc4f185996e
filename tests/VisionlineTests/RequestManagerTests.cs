/*
 * Calls the static VisionlineRequestManager methods directly on a VisionlineWebService connected
 * to the shared lock server fixture. Together they cover reads, card and member changes, door
 * commands, callbacks and session errors. The fixture and its data are shared by every test in the
 * class, so tests that write use their own card and member ids and never rely on one another's
 * changes. Writes that reach a lock or an encoder are confirmed by waiting on lines the server
 * prints. Stored changes are checked by reading them back through the same request manager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using VisionlineCommon;
using Xunit;

namespace VisionlineTests
{
    public class RequestManagerTests : IClassFixture<LockServerFixture>
    {
        private readonly LockServerFixture server;
        private readonly VisionlineWebService service;

        public RequestManagerTests(LockServerFixture server)
        {
            this.server = server;
            // xUnit constructs the class anew for each test, so every test gets its own Connect
            // against the one shared server.
            service = server.Connect();
        }

        [Fact]
        public void ReadsDoorsMembersGroupsAndAlarmTypes()
        {
            // An empty group name gives all five doors, while "Floor1" narrows the result to its
            // two doors in this order.
            Assert.Equal(5, VisionlineRequestManager.GetDoors(service, "").Count);
            Assert.Equal(new[] { "101", "102" }, VisionlineRequestManager.GetDoors(service, "Floor1").Select(d => d.id));
            Assert.True(VisionlineRequestManager.GetDoor(service, "101").IsGuestDoor);
            Assert.Equal("Staff", VisionlineRequestManager.GetUser(service, "jsmith").userGroup);
            // A group's single door operation names either door groups, as for Staff, or
            // individual doors, as for Night staff.
            Assert.Equal("Staff", VisionlineRequestManager.GetUserGroup(service, "Staff").doorOperations.Single().doorGroups.Single());
            Assert.Equal("OFFICE", VisionlineRequestManager.GetUserGroup(service, "Night staff").doorOperations.Single().doors.Single());
            Assert.Equal(new[] { 1122, 9001 }, VisionlineRequestManager.GetVisionlineAlarmTypes(service).Select(a => a.id));
        }

        [Fact]
        public void FiltersCardsByMemberDoorAndValidity()
        {
            // Each lookup is expected to return just the one card the server holds as valid for
            // that holder or door.
            Assert.Equal(new[] { "C1" }, VisionlineRequestManager.GetValidCardsForUser(service, "jsmith").Select(c => c.id));
            Assert.Equal(new[] { "G1" }, VisionlineRequestManager.GetValidCardsForUser(service, "ISC-4003-N").Select(c => c.id));
            Assert.Equal(new[] { "C1" }, VisionlineRequestManager.GetValidCardsForDoor(service, "POOL").Select(c => c.id));
            // G2 is fetched with GetCard directly and is recognised as a guest by the lowercase
            // "guest" door operation that IsGuestCard looks for.
            Assert.True(Util.IsGuestCard(VisionlineRequestManager.GetCard(service, "G2")));
        }

        [Fact]
        public void ReadsAlarmsSinceATimeOfTheGivenTypes()
        {
            var types = new List<VisionlineAlarmType> { new VisionlineAlarmType(1122, "Door forced open") };
            // The thread culture is pinned to en-GB and restored in finally, so the alarm lookup
            // runs under a known culture wherever the test runs.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                // Given one alarm type and a start time, only A1 comes back; the second call
                // passes no types and a later time and gets only A2.
                Assert.Equal(new[] { "A1" }, VisionlineRequestManager.GetAlarmsSinceTime(service, types, new DateTime(2026, 11, 1)).Select(a => a.id));
                Assert.Equal(new[] { "A2" }, VisionlineRequestManager.GetAlarmsSinceTime(service, new List<VisionlineAlarmType>(), new DateTime(2026, 12, 5)).Select(a => a.id));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void EncodesAndUpdatesCards()
        {
            // The server's line confirms the named encoder wrote the card, and the new card then
            // counts among its holder's valid cards.
            VisionlineRequestManager.EncodeNewCard(service, "ENC1", new VisionlineCard { id = "E1", cardHolder = "akhan", startTime = "2026-01-01T00:00:00", expireTime = "2030-01-01T00:00:00", serialNumbers = new List<string> { "0A0000E1" } });
            server.WaitFor("Encoder ENC1 encodes card E1 for akhan");
            Assert.Contains("E1", VisionlineRequestManager.GetValidCardsForUser(service, "akhan").Select(c => c.id));

            var card = VisionlineRequestManager.GetCard(service, "E1");
            // UpdateCard sends the whole fetched card with the changed expireTime, and a fresh
            // GetCard must return exactly the new text.
            card.expireTime = "2031-06-30T12:00:00";
            VisionlineRequestManager.UpdateCard(service, card);
            Assert.Equal("2031-06-30T12:00:00", VisionlineRequestManager.GetCard(service, "E1").expireTime);
        }

        [Fact]
        public void CreatesUpdatesCancelsAndDeletesMembers()
        {
            Assert.True(VisionlineRequestManager.CreateUser(service, new VisionlineUser { id = "bwayne", givenName = "Bruce", surname = "Wayne", userGroup = "Staff" }));
            // UpdateUser is sent with only the id and surname set, and the surname read back
            // proves the change was stored.
            Assert.True(VisionlineRequestManager.UpdateUser(service, new VisionlineUser { id = "bwayne", surname = "Wayne-Kent" }));
            Assert.Equal("Wayne-Kent", VisionlineRequestManager.GetUser(service, "bwayne").surname);

            VisionlineRequestManager.EncodeNewCard(service, "ENC1", new VisionlineCard { id = "K1", cardHolder = "bwayne", startTime = "2026-01-01T00:00:00", expireTime = "2030-01-01T00:00:00" });
            // Cancelling the member also marks the card encoded for them just before as cancelled.
            VisionlineRequestManager.CancelUser(service, "bwayne");
            server.WaitFor("Member bwayne cancelled");
            Assert.True(VisionlineRequestManager.GetCard(service, "K1").cancelled);

            // DeleteUser returns the deleted member, after which GetUser gives null instead of
            // throwing.
            Assert.Equal("bwayne", VisionlineRequestManager.DeleteUser(service, "bwayne").id);
            Assert.Null(VisionlineRequestManager.GetUser(service, "bwayne"));
        }

        [Fact]
        public void DoorCommandsReachTheLockWithTheirTimeout()
        {
            // The last argument of each door command is its timeout. The server echoes it, so each
            // awaited line proves the value arrived. Stand open also carries its end time, shown
            // without a time zone.
            VisionlineRequestManager.SendDoorOpenCommand(service, "101", 11);
            server.WaitFor("Lock 101 (Room 101) unlocks for a moment (timeout 11)");
            VisionlineRequestManager.SendEmergencyOpenCommand(service, "OFFICE", true, 12);
            server.WaitFor("Lock OFFICE (Office) enters emergency open (timeout 12)");
            VisionlineRequestManager.SendCheckOutCommand(service, "102", 13);
            server.WaitFor("Lock 102 (Room 102) is checked out and locks (timeout 13)");
            VisionlineRequestManager.SendStandOpenCommand(service, "POOL", new DateTime(2026, 12, 24, 18, 0, 0), 14);
            server.WaitFor("Lock POOL (Pool) stands open until 2026-12-24T18:00:00 (timeout 14)");
        }

        [Fact]
        public void CallbacksHandOverCardChangesUntilDeleted()
        {
            // Setting resources.cards asks for card changes. GetCallback gives null while nothing
            // is waiting and, after the encode, one Valid change for the new card. Once
            // DeleteCallback has run it gives null again.
            var setup = new VisionlineCallbackSetup();
            setup.resources.cards = new VisionlineCardCallbackSetup();
            var id = VisionlineRequestManager.SetUpCallback(service, setup);
            Assert.Null(VisionlineRequestManager.GetCallback(service, id));

            VisionlineRequestManager.EncodeNewCard(service, "ENC1", new VisionlineCard { id = "CB1", cardHolder = "cbholder", startTime = "2026-01-01T00:00:00", expireTime = "2030-01-01T00:00:00" });
            var change = VisionlineRequestManager.GetCallback(service, id).resources.cards.Single();
            Assert.Equal("CB1", change.cardNameID);
            Assert.Equal(CardStatusEnum.Valid, change.status);

            VisionlineRequestManager.DeleteCallback(service, id);
            Assert.Null(VisionlineRequestManager.GetCallback(service, id));
        }

        [Fact]
        public void SessionErrorsAreHandled()
        {
            // An unknown door id gives null, not an exception.
            Assert.Null(VisionlineRequestManager.GetDoor(service, "NOPE"));

            // After the server ends every session, the next request is expected to succeed on the
            // same service without a new Connect.
            server.Type("end-sessions");
            server.WaitFor("All sessions ended");
            Assert.Equal("OFFICE", VisionlineRequestManager.GetDoor(service, "OFFICE").id);

            // Requests carry the server's clock, which its answers tell, not this machine's.
            server.Type("clock 60");
            server.WaitFor("Server clock is 60 minutes");
            // The finally block sets the server clock back to 0 even if the lookup fails, because
            // later tests share this server.
            try
            {
                Assert.Equal("POOL", VisionlineRequestManager.GetDoor(service, "POOL").id);
            }
            finally
            {
                server.Type("clock 0");
                server.WaitFor("Server clock is 0 minutes");
            }

            // With the "wrong" credentials no session can be opened, and the request manager
            // throws a plain Exception with this exact message.
            var wrong = server.Connect("wrong");
            var error = Assert.Throws<Exception>(() => VisionlineRequestManager.GetDoors(wrong, ""));
            Assert.Equal("Unable to create VisionlineWebService session", error.Message);
        }
    }
}
