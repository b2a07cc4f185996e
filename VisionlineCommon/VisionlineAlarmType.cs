/*
 * Describes an alarm type as an integer id with a display label, and supplies a built-in catalogue
 * of such types. Equality and hashing look only at the id, so two instances with the same id but
 * different labels count as the same alarm type. DefaultAlarmTypes builds a new list on every
 * read, passing each label through the Translate extension. Callers can therefore look up or
 * remove entries by id alone, using only an instance with that id. The labels do not serve as
 * keys.
 */
using IR.Integriti.DbObjects;
using System;
using System.Collections.Generic;

namespace VisionlineCommon
{
    /// <summary>
    /// Marked serializable, so instances can be serialized with the runtime's formatters. Both
    /// public properties are auto-properties whose backing fields go into that serialized state.
    /// </summary>
    [Serializable]
    public class VisionlineAlarmType
    {
        /// <summary>
        /// Leaves id at 0 and name at null until the properties are assigned. An instance made this
        /// way is equal to any other instance whose id is also 0.
        /// </summary>
        public VisionlineAlarmType()
        {
        }

        /// <summary>
        /// Copies the arguments straight into the properties without checking them. A null or empty
        /// name and any int id, including negative ones, are stored as given.
        /// </summary>
        public VisionlineAlarmType(int Id, string Name)
        {
            id = Id;
            name = Name;
        }
        /// <summary>
        /// The sole identity of the type: Equals and GetHashCode read nothing else. Because the
        /// setter is public, keep id unchanged while an instance is held in a HashSet or used as a
        /// Dictionary key; otherwise it is looked up under a hash taken from the new value.
        /// </summary>
        public int id { get; set; }
        /// <summary>
        /// Display text only. It takes no part in equality, so several catalogue entries can share
        /// one label, for example "Door forced open", while staying distinct through their ids.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Compares by id only, so it ignores the names. For example, new VisionlineAlarmType(124,
        /// "x").Equals(new VisionlineAlarmType(124, "Door forced open")) returns true, while ids
        /// 124 and 1124 compare unequal even though both carry the label "Door forced open".
        /// </summary>
        public override bool Equals(object obj)
        {
            // The as-cast turns a null argument or an object of another type into null instead of
            // throwing. It also lets an instance of a derived class through to the id comparison.
            VisionlineAlarmType alarmTypeToCompare = obj as VisionlineAlarmType;
            // Both null and a foreign type end here as not equal, which matches the contract
            // object.Equals expects.
            if (alarmTypeToCompare == null)
            {
                return false;
            }
            // Reads id on both sides. Two default-constructed instances are equal, since both ids
            // are 0.
            return this.id == alarmTypeToCompare.id;
        }
        /// <summary>
        /// Matches Equals by hashing the same single field. Objects that compare equal therefore
        /// always produce the same hash, which hash-based collections rely on.
        /// </summary>
        public override int GetHashCode()
        {
            return this.id.GetHashCode();
        }

        /// <summary>
        /// Static catalogue of built-in alarm types. It holds no cached state, so every read builds
        /// and returns a separate list.
        /// </summary>
        public static List <VisionlineAlarmType> DefaultAlarmTypes
        {
            // Each call allocates a fresh List and new instances. A caller may sort, filter or add
            // to its copy without changing what other callers receive.
            get
            {
               // Translate runs on every label each time the list is built. Labels repeat across
               // ids, such as six ids for "Door forced open" and four for "Global mode set to 3",
               // but no id appears twice. Contains, IndexOf or Remove with an id-only probe
               // therefore finds at most one entry. The order follows the initializer and does not
               // sort by id.
               return new List<VisionlineAlarmType>()
               {
                   new VisionlineAlarmType(540, "Access denied, APB violation".Translate()),
                   new VisionlineAlarmType(545, "Access denied, outside allowed time windows".Translate()),
                   new VisionlineAlarmType(550, "Access denied, card expired".Translate()),
                   new VisionlineAlarmType(543, "Access denied, automatic antipassback violation".Translate()),
                   new VisionlineAlarmType(551, "Access denied, door in alarm state".Translate()),
                   new VisionlineAlarmType(542, "Access denied, access allowed cards only".Translate()),
                   new VisionlineAlarmType(54, "Access denied, invalid swipe".Translate()),
                   new VisionlineAlarmType(587, "Access denied, invalid facility code".Translate()),
                   new VisionlineAlarmType(544, "Access denied, invalid time zone".Translate()),
                   new VisionlineAlarmType(541, "Access denied, need manager password".Translate()),
                   new VisionlineAlarmType(5102, "Access denied, user not on access level".Translate()),
                   new VisionlineAlarmType(526, "Access denied, second card required".Translate()),
                   new VisionlineAlarmType(419, "Access granted, APB pre-access".Translate()),
                   new VisionlineAlarmType(4130, "Access granted, escort required".Translate()),
                   new VisionlineAlarmType(496, "Card or tag processing error".Translate()),
                   new VisionlineAlarmType(48, "Card rejected, unassigned card number".Translate()),
                   new VisionlineAlarmType(427, "Card rejected, valid card, unassigned PIN".Translate()),
                   new VisionlineAlarmType(4131, "Device tamper cleared".Translate()),
                   new VisionlineAlarmType(4128, "Device tamper cleared".Translate()),
                   new VisionlineAlarmType(31, "Illegal door state change".Translate()),
                   new VisionlineAlarmType(323, "Key codes cleared by facility code".Translate()),
                   new VisionlineAlarmType(32, "Lock Failure".Translate()),
                   new VisionlineAlarmType(346, "Lock open failure, locked by short disable time".Translate()),
                   new VisionlineAlarmType(320, "Lock open failure, lock unlocked, but door not open".Translate()),
                   new VisionlineAlarmType(386, "Manager override accepted".Translate()),
                   new VisionlineAlarmType(3103, "Module communications error".Translate()),
                   new VisionlineAlarmType(328, "Module master power being controlled".Translate()),
                   new VisionlineAlarmType(266, "Operator defined alarm input 1".Translate()),
                   new VisionlineAlarmType(267, "Operator defined alarm input 2".Translate()),
                   new VisionlineAlarmType(254, "Power fail timeout".Translate()),
                   new VisionlineAlarmType(264, "Power repaired".Translate()),
                   new VisionlineAlarmType(265, "Power repaired timeout".Translate()),
                   new VisionlineAlarmType(279, "Simulated card swipe".Translate()),
                   new VisionlineAlarmType(25, "Standby card, access denied".Translate()),
                   new VisionlineAlarmType(27, "Standby card, access granted".Translate()),
                   new VisionlineAlarmType(277, "Supervised input shorted".Translate()),
                   new VisionlineAlarmType(236, "System restored after power loss".Translate()),
                   new VisionlineAlarmType(235, "System restored after software restart".Translate()),
                   new VisionlineAlarmType(234, "System startup after extended power loss".Translate()),
                   new VisionlineAlarmType(237, "System startup after software restart".Translate()),
                   new VisionlineAlarmType(116, "Door left ajar, timeout".Translate()),
                   new VisionlineAlarmType(170, "Door left ajar, timeout".Translate()),
                   new VisionlineAlarmType(176, "Door left ajar, timeout".Translate()),
                   new VisionlineAlarmType(118, "Held door".Translate()),
                   new VisionlineAlarmType(171, "Door alarm cleared".Translate()),
                   new VisionlineAlarmType(132, "Door failed to unlock after REX activated".Translate()),
                   new VisionlineAlarmType(147, "Door locked via time zone".Translate()),
                   new VisionlineAlarmType(180, "Duress or ambush input signaled".Translate()),
                   new VisionlineAlarmType(139, "Door unlocked via time zone".Translate()),
                   new VisionlineAlarmType(1124, "Door forced open".Translate()),
                   new VisionlineAlarmType(1122, "Door forced open".Translate()),
                   new VisionlineAlarmType(1123, "Door forced open".Translate()),
                   new VisionlineAlarmType(1127, "Door forced open".Translate()),
                   new VisionlineAlarmType(124, "Door forced open".Translate()),
                   new VisionlineAlarmType(181, "Door forced open".Translate()),
                   new VisionlineAlarmType(184, "Extra button activated".Translate()),
                   new VisionlineAlarmType(183, "Door opened".Translate()),
                   new VisionlineAlarmType(182, "Intercom activated".Translate()),
                   new VisionlineAlarmType(125, "Door open too long Level 2".Translate()),
                   new VisionlineAlarmType(174, "Door open too long Level 3".Translate()),
                   new VisionlineAlarmType(13, "Door opened with REX".Translate()),
                   new VisionlineAlarmType(169, "Door closed after being forced open".Translate()),
                   new VisionlineAlarmType(168, "Door closed after being forced open".Translate()),
                   new VisionlineAlarmType(117, "Door left ajar".Translate()),
                   new VisionlineAlarmType(199, "Door released".Translate()),
                   new VisionlineAlarmType(1100, "Door released".Translate()),
                   new VisionlineAlarmType(1101, "Door released".Translate()),
                   new VisionlineAlarmType(173, "Door unlocked manually".Translate()),
                   new VisionlineAlarmType(178, "Door unlocked manually".Translate()),
                   new VisionlineAlarmType(175, "Door closed manually".Translate()),
                   new VisionlineAlarmType(172, "Door closed manually".Translate()),
                   new VisionlineAlarmType(138, "Door unlocked via REX".Translate()),
                   new VisionlineAlarmType(121, "Door held too long".Translate()),
                   new VisionlineAlarmType(86, "DSM unexpected change to input".Translate()),
                   new VisionlineAlarmType(89, "DSM unexpected change to input".Translate()),
                   new VisionlineAlarmType(810, "FICO Door forced open".Translate()),
                   new VisionlineAlarmType(811, "FICO Zone 1 alarm".Translate()),
                   new VisionlineAlarmType(812, "FICO Zone 2 alarm".Translate()),
                   new VisionlineAlarmType(813, "FICO BMS not present".Translate()),
                   new VisionlineAlarmType(814, "FICO Door propped open".Translate()),
                   new VisionlineAlarmType(815, "FICO Door broken glass".Translate()),
                   new VisionlineAlarmType(733, "Global antipassback available".Translate()),
                   new VisionlineAlarmType(722, "Global antipassback disabled".Translate()),
                   new VisionlineAlarmType(748, "Global antipassback reset".Translate()),
                   new VisionlineAlarmType(756, "Global antipassback violation door deny".Translate()),
                   new VisionlineAlarmType(757, "Global antipassback violation door level".Translate()),
                   new VisionlineAlarmType(785, "Global blacklist implemented".Translate()),
                   new VisionlineAlarmType(753, "Global elevator mode 1".Translate()),
                   new VisionlineAlarmType(752, "Global elevator mode 0".Translate()),
                   new VisionlineAlarmType(755, "Global elevator mode 3".Translate()),
                   new VisionlineAlarmType(730, "Global mode set to 2".Translate()),
                   new VisionlineAlarmType(749, "Global mode set to 5".Translate()),
                   new VisionlineAlarmType(7104, "Global mode set to 4".Translate()),
                   new VisionlineAlarmType(760, "Global mode set to 6".Translate()),
                   new VisionlineAlarmType(729, "Global mode set to 8".Translate()),
                   new VisionlineAlarmType(7134, "Global mode set to 3".Translate()),
                   new VisionlineAlarmType(7129, "Global mode set to 3".Translate()),
                   new VisionlineAlarmType(7132, "Global mode set to 3".Translate()),
                   new VisionlineAlarmType(7133, "Global mode set to 3".Translate())
               };
            }
        }
    }
}
