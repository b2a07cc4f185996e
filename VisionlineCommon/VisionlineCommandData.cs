/*
 * Parameter objects for Visionline door and user commands, each property tagged with
 * DelegateBinding attributes giving its category, display name and description. Every concrete
 * type has a static GetDefault that returns a fresh instance. The door subtypes inherit DoorId,
 * and a Timeout of 30 set by the base constructor. BaseCommand names each subtype with XmlInclude
 * so XmlSerializer can handle them through a BaseCommand reference.
 */
using System;
using System.Xml.Serialization;
using DelegateBinding;

namespace VisionlineCommon
{
    [Serializable]
    [XmlInclude(typeof(VisionlineDoorCommandData))]
    [XmlInclude(typeof(VisionlineUserCommandData))]
    [XmlInclude(typeof(VisionlineStandOpenCommandData))]
    [XmlInclude(typeof(VisionlineEmergencyOpenCommandData))]
    public class BaseCommand
    {
    }

    [Serializable]
    public class VisionlineDoorCommandData : BaseCommand
    {
        public VisionlineDoorCommandData()
        {
            // The subtypes' parameterless constructors chain here implicitly, so stand-open and
            // emergency-open data start with a Timeout of 30 as well.
            Timeout = 30;
        }

        public static VisionlineDoorCommandData GetDefault()
        {
            return new VisionlineDoorCommandData();
        }

        [CommandCategory("Command Details")]
        [CommandDisplayName("Door Id")]
        [CommandDescription("The ID of the door to invoke the command on")]
        public string DoorId { get; set; }
        
        [CommandDisplayName("Timeout")]
        [CommandCategory("Command Details")]
        [CommandDescription("The amount of time to wait before timing out the command")]
        public int Timeout { get; set; }
    }

    [Serializable]
    public class VisionlineEmergencyOpenCommandData : VisionlineDoorCommandData
    {
        public VisionlineEmergencyOpenCommandData() { }

        /// <summary>
        /// The 'new' modifier hides the base GetDefault rather than overriding it. A call made
        /// through the VisionlineDoorCommandData type therefore returns a plain door command.
        /// </summary>
        public static new VisionlineEmergencyOpenCommandData GetDefault()
        {
            return new VisionlineEmergencyOpenCommandData();
        }

        [CommandCategory("Command Details")]
        [CommandDescription("Select whether to enable or disable Emergency Open mode for the selected door")]
        [CommandDisplayName("Enable")]
        public bool Enable { get; set; }
    }

    [Serializable]
    public class VisionlineStandOpenCommandData : VisionlineDoorCommandData
    {
        public VisionlineStandOpenCommandData() { }

        public static new VisionlineStandOpenCommandData GetDefault()
        {
            return new VisionlineStandOpenCommandData();
        }
        
        [CommandDescription("The date and time for the selected door to stand open until")]
        [CommandDisplayName("Open Time")]
        [CommandCategory("Command Details")]
        public DateTime? OpenTime { get; set; }
    }
    
    /// <summary>
    /// Derives directly from BaseCommand, so it has no DoorId or Timeout.
    /// </summary>
    [Serializable]
    public class VisionlineUserCommandData : BaseCommand
    {
        public VisionlineUserCommandData()
        {
        }

        public static VisionlineUserCommandData GetDefault()
        {
            return new VisionlineUserCommandData();
        }
        
        [CommandCategory("Command Details")]
        [CommandDisplayName("User Id")]
        [CommandDescription("The ID of the user to invoke the command on")]
        public string UserId { get; set; }
    }
}
