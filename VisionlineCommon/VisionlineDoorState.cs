/*
 * Lists four door states with explicit values 0 to 3. Normal is the default.
 */
namespace VisionlineCommon
{
    public enum VisionlineDoorState
    {
        Normal = 0,
        Passage = 1,
        StandOpen = 2,
        EmergencyOpen = 3,
    }
}
