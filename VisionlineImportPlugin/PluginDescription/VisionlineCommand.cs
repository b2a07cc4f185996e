namespace VisionlineImportPlugin.PluginDescription
{
    using System;

    /// <summary>
    /// The commands of the plugin; the values are the command ids.
    /// </summary>
    public enum VisionlineCommand
    {
        TemporaryAccessDoor = 1,
        EmergencyOpen = 2,
        LockDoor = 3,
        OpenStand = 4,
        Log = 5,
    }

    /// <summary>
    /// Card data transformations of the plugin; none are configured.
    /// </summary>
    [Serializable]
    public class VisionlineCardDataTransformations
    {
    }
}
