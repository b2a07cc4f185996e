namespace VisionlineImportPlugin.General
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using IR.Integriti.Integration.Interface.InterfaceTypes;

    using VisionlineCommon;
    using VisionlineImportPlugin.PluginDescription;

    /// <summary>
    /// What happens to a user when a card is taken off them.
    /// </summary>
    public enum CardRemovedAction
    {
        RemoveCard,
        DeleteUser,
    }

    /// <summary>
    /// The device a connection belongs to.
    /// </summary>
    public class ConnectionDetails
    {
        public Guid DeviceId { get; set; }
        public DeviceInfo Device { get; set; }
        public string Name { get; set; }
    }

    public static class Misc
    {
        /// <summary>
        /// Reads comma separated enum names, for example "Valid,Cancelled"; blank entries are skipped.
        /// </summary>
        public static List<T> ConvertCommaSeparatedStringToEnumList<T>(string values) where T : struct
        {
            return (values ?? "").Split(',').Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => (T)Enum.Parse(typeof(T), v.Trim(), true)).ToList();
        }
    }

    public static class VisionlineImportHelpers
    {
        /// <summary>
        /// Loads the doors and the alarm types of the connection's server.
        /// </summary>
        public static void RefreshDoorsAndAlarms(VisionlinePersistedConnection.VisionlineConnectionDetails details)
        {
            VisionlineUserImporter.LoadVisionlineDoors(details);
            details.AlarmTypes = VisionlineRequestManager.GetVisionlineAlarmTypes(details.WebService) ?? details.AlarmTypes;
        }
    }
}
