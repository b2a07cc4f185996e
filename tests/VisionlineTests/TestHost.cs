using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using IR.Integration.Util;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using VisionlineCommon;
using VisionlineImportPlugin;
using VisionlineImportPlugin.PluginDescription;

namespace VisionlineTests
{
    /// <summary>
    /// Plays the host: the host stand-in and its records, the loaded plug-in and one device set up for a lock server.
    /// </summary>
    public class TestHost
    {
        public TestHost(int port, Action<ServerConnectionDetails> configure = null)
        {
            Api = new Api(Host);
            Program.MakeRecords(Api);
            Plugin.Initialize(Host);
            Device = new DeviceInfo { Id = Guid.NewGuid(), Name = "Visionline " + port, DeviceType = DeviceType.Plugin };
            var settings = (ServerConnectionDetails)Plugin.RetrieveAttributesForDefaultEditor(Device);
            settings.Address = "127.0.0.1";
            settings.Port = port;
            settings.Username = "admin";
            settings.Password = "secret";
            settings.DeviceAlarmTypes = "1122";
            settings.CardProcessingDelay = 0;
            configure?.Invoke(settings);
            Device.Attributes = Plugin.SerializeDeviceAttributes(Device, settings);
        }

        public HostInterface Host { get; } = new HostInterface(19);
        public Api Api { get; }
        public VisionlineImportPluginDescription Plugin { get; } = new VisionlineImportPluginDescription();
        public DeviceInfo Device { get; }

        /// <summary>
        /// The connection details, made and registered as AssignDeviceIntegritiAPI does once the licence allows it.
        /// </summary>
        public VisionlinePersistedConnection.VisionlineConnectionDetails Register()
        {
            var create = typeof(VisionlinePersistedConnection).GetMethod("CreateConnectionDetails", BindingFlags.NonPublic | BindingFlags.Static);
            var details = (VisionlinePersistedConnection.VisionlineConnectionDetails)create.Invoke(null, new object[] { Device });
            details.IntegritiApi = Api;
            VisionlinePersistedConnection.s_activePersistedConnections[details.DeviceId] = details;
            return details;
        }

        /// <summary>
        /// Connection details with a web service and the host's records, for calling the import and the
        /// change processing directly.
        /// </summary>
        public VisionlinePersistedConnection.VisionlineConnectionDetails Connected()
        {
            var details = Register();
            VisionlinePersistedConnection.s_activePersistedConnections.Remove(details.DeviceId);
            details.WebService = new VisionlineWebService("127.0.0.1", details.ServerData.Port, "admin", "secret", new LoggingOracle("Visionline", Host, LoggingOracle.LogLevel.Debug));
            details.DatabaseManager = new DatabaseManager(Api);
            return details;
        }

        public User User(string visionlineId)
        {
            return Api.GetEntities<User>().FirstOrDefault(u => Util.GetVisionlineId(u) == visionlineId);
        }

        /// <summary>Waits until the condition holds, and says whether it did.</summary>
        public static bool Eventually(Func<bool> condition, int seconds = 15)
        {
            for (var wait = 0; wait < seconds * 10; wait++)
            {
                if (condition()) return true;
                Thread.Sleep(100);
            }
            return condition();
        }

        public bool Logged(string text) => Host.LogLines().Any(l => l.Contains(text));
    }
}
