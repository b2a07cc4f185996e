/*
 * Serializable payload classes for door and user actions. The classes with a constant true
 * property signal their action by type alone, while the others carry a flag or an optional time
 * given to their constructor.
 */
namespace VisionlineCommon
{
    [System.Serializable]
    public class DoorOpenCommand
    {
        public DoorOpenCommand()
        {

        }

        /// <summary>
        /// Getter-only and always true, so there is nothing for a caller to set.
        /// </summary>
        public bool open { get{ return true;} }
    }
    
    [System.Serializable]
    public class DoorEmergencyOpenCommand
    {
        public DoorEmergencyOpenCommand(bool emergOpen)
        {
            emergencyOpen = emergOpen;
        }
        public bool emergencyOpen { get; set; }
    }
    
    [System.Serializable]
    public class DoorCheckOutCommand
    {
        public DoorCheckOutCommand()
        {

        }
        public bool checkedOut { get{ return true;} }
    }
    
    [System.Serializable]
    public class DoorStandOpenCommand
    {
        /// <summary>
        /// A null openTime is stored unchanged; the constructor applies no check or default.
        /// </summary>
        public DoorStandOpenCommand(System.DateTime? openTime )
        {
            standOpenTime = openTime;
        }
        public System.DateTime? standOpenTime { get; set;}
    }
    
    [System.Serializable]
    public class CancelUserCommand
    {
        public CancelUserCommand()
        {

        }
        public bool cancelled { get{ return true;} }
    }
}
