namespace VisionlineImportPlugin
{
    using System;
    using System.Collections.Generic;

    using IR.Integration.Util;
    using IR.Util;

    using VisionlineCommon;
    using VisionlineImportPlugin.General;

    /// <summary>
    /// The settings stored on a Visionline plugin device, with the alarm types and doors last read from the server.
    /// </summary>
    [Serializable]
    public class VisionlineServerData
    {
        /// <summary>
        /// Gets or sets the connection details edited in the default editor.
        /// </summary>
        public ServerConnectionDetails ConnectionDetails { get; set; } = new ServerConnectionDetails();

        /// <summary>
        /// Gets or sets the alarm types read from the server.
        /// </summary>
        public List<VisionlineAlarmType> DeviceAlarmTypes { get; set; } = new List<VisionlineAlarmType>();

        /// <summary>
        /// Gets or sets the doors read from the server.
        /// </summary>
        public List<VisionlineDoor> DeviceDoorChannels { get; set; } = new List<VisionlineDoor>();

        /// <summary>
        /// The settings of a new device.
        /// </summary>
        /// <returns>The <see cref="VisionlineServerData"/>.</returns>
        public static VisionlineServerData GetDefault()
        {
            return new VisionlineServerData();
        }

        /// <summary>
        /// Applies connection details edited in the default editor.
        /// </summary>
        /// <param name="details">The edited details.</param>
        public void UpdateWith(ServerConnectionDetails details)
        {
            ConnectionDetails = details;
        }
    }

    /// <summary>
    /// The connection and import settings of a Visionline server.
    /// </summary>
    [Serializable]
    public class ServerConnectionDetails
    {
        public string Address { get; set; } = "localhost";
        public int Port { get; set; } = 443;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public LoggingOracle.LogLevel LogLevel { get; set; } = LoggingOracle.LogLevel.Info;

        /// <summary>
        /// Gets or sets the comma separated event codes to subscribe to.
        /// </summary>
        public string DeviceAlarmTypes { get; set; } = "";

        /// <summary>
        /// Gets or sets the comma separated card status names whose changes are processed.
        /// </summary>
        public string ValidCardStatusChanges { get; set; } = "Valid,Cancelled,Expired,Overwritten,Discarded";

        public bool LogCardChanges { get; set; } = true;
        public bool ProcessGuestCards { get; set; } = true;
        public bool ProcessUserCards { get; set; } = true;
        public bool MonitorEvents { get; set; } = true;
        public bool MonitorEMIEvents { get; set; } = true;
        public CardDataFormat CardDataFormat { get; set; } = CardDataFormat.Hexadecimal;
        public CardRemovedAction CardRemovedAction { get; set; } = CardRemovedAction.RemoveCard;

        /// <summary>
        /// Gets or sets the milliseconds to wait before reading a changed card.
        /// </summary>
        public int CardProcessingDelay { get; set; } = 1000;

        public bool UpdateUsers { get; set; } = true;
        public bool CreateUsers { get; set; } = true;
        public string EditReason { get; set; } = "Visionline import";
        public bool RemoveUsersWithoutCards { get; set; } = false;
        public GuestDeleteOptions GuestDeleteOption { get; set; } = GuestDeleteOptions.AlwaysDelete;
    }
}
