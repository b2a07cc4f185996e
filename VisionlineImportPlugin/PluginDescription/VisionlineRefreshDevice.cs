/*
 * Refreshes a Visionline device by checking the host version, reading the server data stored in
 * the device attributes, and getting a web service from the device's active persisted connection
 * or building a new one. It then fetches alarm types and doors, writes them back into the
 * attributes, disposes the service unless a persisted connection is enabled, and reports the
 * resulting counts to the host.
 */
namespace VisionlineImportPlugin.PluginDescription
{
    using System;
    using System.Collections.Generic;

    using IR.Integration.Util;
    using IR.Integriti.Integration.Interface;
    using IR.Integriti.Integration.Interface.InterfaceTypes;

    using VisionlineCommon;

    /// <summary>
    /// The IRefreshDevice implementation
    /// </summary>
    public static class VisionlineRefreshDevice
    {
        /// <summary>
        /// The Refresh Device method.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        public static void RefreshDevice(DeviceInfo deviceInfo)
        {
            VisionlineImportPluginDescription.VerifyIntegritiVersionSupported(VisionlineImportPluginDescription.HostInterface, VisionlineImportPluginDescription.REQUIRED_VERSION_NUMBER, false);

            VisionlineServerData serverData =
                IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(deviceInfo.Attributes);

            // The logger uses the log level stored in the connection details, and the checkpoints
            // below mark each stage of the refresh.
            LoggingOracle pluginOracle = new LoggingOracle(VisionlineImportPluginDescription.IntegrationName, VisionlineImportPluginDescription.HostInterface, serverData.ConnectionDetails.LogLevel);

            ((IPluginLog)pluginOracle).InvokeCheckPoint(deviceInfo);

            VisionlineWebService service;
            VisionlinePersistedConnection.VisionlineConnectionDetails persistedConnectionDetails;
            // An existing connection's service is reused so a refresh doesn't duplicate what the
            // persisted connection already holds open.
            if (VisionlinePersistedConnection.s_activePersistedConnections.TryGetValue(deviceInfo.Id, out persistedConnectionDetails) && persistedConnectionDetails.WebService != null)
            {
                service = persistedConnectionDetails.WebService;
            }
            else
            {
                service = new VisionlineWebService(serverData.ConnectionDetails.Address, serverData.ConnectionDetails.Port, serverData.ConnectionDetails.Username, serverData.ConnectionDetails.Password, pluginOracle);
            }

            ((IPluginLog)pluginOracle).InvokeCheckPoint(deviceInfo);

            var alarmTypes = VisionlineRequestManager.GetVisionlineAlarmTypes(service);
            if (alarmTypes != null)
            {
                // Ensure device attributes are up to date.
                serverData.DeviceAlarmTypes = alarmTypes;
            }

            var channels = VisionlineRequestManager.GetDoors(service, "");
            if (channels != null)
            {
                // Ensure device attributes are up to date.
                serverData.DeviceDoorChannels = channels;
            }

            // Each list is replaced only when its lookup returns one, so one failure keeps the old
            // list. For example, null alarms with a door list updates only the doors. The refresh
            // fails only when both lookups return null.
            if (alarmTypes == null && channels == null)
            {
                throw new Exception($"Visionline device '{deviceInfo.Name}' failed to refresh. Device is inaccessible and it could have been deleted.");
            }

            deviceInfo.Attributes = IntegrationSerializeHelper.SerializeItem(serverData);
            
            // A service still in use by an enabled persisted connection must not be disposed here.
            if (!VisionlinePersistedConnection.PersistedConnectionEnabled(deviceInfo.Id))
            {
                ((IPluginLog)pluginOracle).InvokeCheckPoint(deviceInfo);
                service.Dispose();
            }

            // The counts come from serverData, so a lookup that failed reports the previously
            // stored count.
            pluginOracle.InvokeStatusNotification(deviceInfo, new Dictionary<string, int>() { { "Available Alarms", serverData.DeviceAlarmTypes.Count }, { "Available Doors", serverData.DeviceDoorChannels.Count } });
        }
    }
}
