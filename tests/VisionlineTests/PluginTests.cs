using System;
using System.Linq;
using DevExpress.XtraEditors.Repository;
using IR.Integration.Util;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using VisionlineCommon;
using VisionlineImportPlugin;
using VisionlineImportPlugin.PluginDescription;
using Xunit;

namespace VisionlineTests
{
    /// <summary>
    /// xUnit creates one LockServerFixture for the whole class and hands that same instance to
    /// every test instance.
    /// </summary>
    public class PluginTests : IClassFixture<LockServerFixture>
    {
        private readonly LockServerFixture server;

        public PluginTests(LockServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void LoadsOnASupportedHostAndFollowsItsStoreUntilUnloaded()
        {
            var host = new TestHost(server.Port);
            var store = host.Host.GetStore(VisionlineImportPluginDescription.IntegrationName);
            // The store write before Unload must show up in the log and the write after it must
            // not, which shows the plug-in stops following the store once unloaded.
            store.SetValue("mode", "on");
            host.Plugin.Unload();
            store.SetValue("mode", "off");

            Assert.True(host.Logged("store entry 'mode' changed to 'on'"));
            Assert.False(host.Logged("changed to 'off'"));
            // A host built with 18, not the 19 TestHost uses, is refused: Initialize throws
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => new VisionlineImportPluginDescription().Initialize(new HostInterface(18)));
        }

        [Fact]
        public void EditsDeviceSettingsWithAlarmTypeChoices()
        {
            // The configure callback runs before the settings are serialized, so the username read
            // back from the default editor comes from the stored device attributes.
            var host = new TestHost(server.Port, s => s.Username = "night");

            var settings = (ServerConnectionDetails)host.Plugin.RetrieveAttributesForDefaultEditor(host.Device);
            var choices = (RepositoryItemCheckedComboBoxEdit)host.Plugin.RetrieveCustomRepositoryEditorForField(host.Device, "DeviceAlarmTypes");

            Assert.Equal("night", settings.Username);
            // Reading the default editor registers one alarm-type choice per default alarm type in
            // the host's ExtraEditors. The custom editor must offer the same keys, which are
            // compared after sorting.
            Assert.Equal(VisionlineAlarmType.DefaultAlarmTypes.Count, host.Host.ExtraEditors["DeviceAlarmTypes"].Count);
            Assert.Equal(host.Host.ExtraEditors["DeviceAlarmTypes"].Keys.OrderBy(k => k), choices.Items.Select(i => i.Key).OrderBy(k => k));

            // A gateway device with identical attributes gets null from every editor and command
            // method, so these methods choose on DeviceType rather than on the attributes.
            var gateway = new DeviceInfo { DeviceType = DeviceType.Gateway, Attributes = host.Device.Attributes };
            Assert.Null(host.Plugin.RetrieveAttributesForDefaultEditor(gateway));
            Assert.Null(host.Plugin.SerializeDeviceAttributes(gateway, settings));
            Assert.Null(host.Plugin.RetrieveCustomRepositoryEditorForField(gateway, "DeviceAlarmTypes"));
            Assert.Null(host.Plugin.GetCommands(gateway));
        }

        [Fact]
        public void RefreshStoresAlarmTypesAndDoorsAndKeepsThemWhenTheServerIsGone()
        {
            var host = new TestHost(server.Port);

            // RefreshDevice writes what the server reports back into Device.Attributes, which are
            // then read as VisionlineServerData.
            host.Plugin.RefreshDevice(host.Device);

            var data = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(host.Device.Attributes);
            // The configured single type "1122" is replaced by the server's two alarm types,
            // expected in this order.
            Assert.Equal(new[] { 1122, 9001 }, data.DeviceAlarmTypes.Select(a => a.id));
            Assert.Equal(5, data.DeviceDoorChannels.Count);
            Assert.True(host.Logged("Available Alarms=2, Available Doors=5"));

            var choices = (RepositoryItemCheckedComboBoxEdit)host.Plugin.RetrieveCustomRepositoryEditorForField(host.Device, "DeviceAlarmTypes");
            // After a refresh the editor's choices carry the server's labels, including the one
            // for 9001.
            Assert.Contains(choices.Items, i => (int)i.Key == 9001 && i.Value == "Low battery");

            var settings = data.ConnectionDetails;
            // Port 1 is not the fixture's port, so the next refresh is expected to throw. The
            // stored alarm types must still be the two from the earlier refresh.
            settings.Port = 1;
            host.Device.Attributes = host.Plugin.SerializeDeviceAttributes(host.Device, settings);
            Assert.ThrowsAny<Exception>(() => host.Plugin.RefreshDevice(host.Device));
            Assert.Equal(2, IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(host.Device.Attributes).DeviceAlarmTypes.Count);
        }

        [Fact]
        public void CommandsAreListedEditedAndReachTheLockServer()
        {
            var host = new TestHost(server.Port);
            var commands = host.Plugin.GetCommands(host.Device);
            // The five command ids 1 to 5 map to data types as the casts below show: 1 and 3 use
            // door data, 2 emergency open, 4 stand open and 5 user data.
            Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, commands.Select(c => c.CommandId));
            Assert.True(typeof(ICommandEditor).IsAssignableFrom(host.Plugin.RetrieveCommandEditorType(1)));

            // Data gets a blank data object from GetCommand with no serialized input, lets the
            // caller fill it, and serializes it in the form InvokeCommand takes.
            string Data(long id, Action<object> set)
            {
                var data = host.Plugin.GetCommand(id, null);
                set(data);
                return host.Plugin.SerializePluginObject(data);
            }

            Assert.True(host.Plugin.InvokeCommand(host.Device, 1, Data(1, d => ((VisionlineDoorCommandData)d).DoorId = "101")));
            // With Enable false the lock leaves emergency open, matching the line awaited below.
            Assert.True(host.Plugin.InvokeCommand(host.Device, 2, Data(2, d => { ((VisionlineEmergencyOpenCommandData)d).DoorId = "OFFICE"; ((VisionlineEmergencyOpenCommandData)d).Enable = false; })));
            Assert.True(host.Plugin.InvokeCommand(host.Device, 3, Data(3, d => ((VisionlineDoorCommandData)d).DoorId = "102")));
            Assert.True(host.Plugin.InvokeCommand(host.Device, 4, Data(4, d => ((VisionlineStandOpenCommandData)d).DoorId = "POOL")));
            Assert.True(host.Plugin.InvokeCommand(host.Device, 5, Data(5, d => ((VisionlineUserCommandData)d).UserId = "jsmith")));

            // Each command's effect is awaited in the server's output. The door commands show
            // timeout 30 even though the command data never sets one.
            server.WaitFor("Lock 101 (Room 101) unlocks for a moment (timeout 30)");
            server.WaitFor("Lock OFFICE (Office) leaves emergency open (timeout 30)");
            server.WaitFor("Lock 102 (Room 102) is checked out and locks");
            server.WaitFor("Lock POOL (Pool) stands open for its configured time");
            server.WaitFor("Member jsmith cancelled");
            // Id 7 is not among the listed commands, so InvokeCommand throws a plain Exception
            // even when given valid door data.
            Assert.Throws<Exception>(() => host.Plugin.InvokeCommand(host.Device, 7, Data(1, d => { })));
        }
    }
}
