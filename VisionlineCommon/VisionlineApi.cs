/*
 * Collects shared names and helpers for the lock server: HTTP verbs, query parameter names and the
 * command set. ApiCommandFactory builds command bodies for those commands. The one-argument
 * CreateCommand covers the commands that take no value and throws for the rest. The overloads
 * taking a bool or a nullable time build the emergency-open and stand-open bodies, so callers
 * choose the overload by the value the command needs. ToVisionlineString formats dates in the
 * invariant culture with Util's format, so the text does not change with the machine's locale.
 */
using System;

namespace VisionlineCommon
{
    /// <summary>
    /// HTTP methods used with the lock server.
    /// </summary>
    public static class RequestMethod
    {
        public const string GET = "GET";
        public const string POST = "POST";
        public const string PUT = "PUT";
        public const string DELETE = "DELETE";
    }

    /// <summary>
    /// Query string names understood by the lock server.
    /// </summary>
    public static class Constants
    {
        public const string timeoutParam = "timeout";
        public const string lastUpdatedParam = "lastUpdated";
        public const string typeFilter = "type";
        public const string arrayParamDelimiter = ",";
        public const string memberFilter = "member";
        public const string validAtParam = "validAt";
        public const string doorFilter = "door";
        public const string groupFilter = "group";
        public const string commandParam = "command";
        public const string commandEncode = "encode";
        public const string encoderIdParam = "encoderId";
    }

    public enum VisionlineApiCommands
    {
        DoorOpen,
        DoorEmergencyOpen,
        DoorCheckOut,
        DoorStandOpen,
        MemberCancel,
    }

    /// <summary>
    /// Builds the command bodies sent to doors and members.
    /// </summary>
    public static class ApiCommandFactory
    {
        /// <summary>
        /// The return type is object because each command body is a different class.
        /// </summary>
        public static object CreateCommand(VisionlineApiCommands command)
        {
            switch (command)
            {
                case VisionlineApiCommands.DoorOpen:
                    return new DoorOpenCommand();
                case VisionlineApiCommands.DoorCheckOut:
                    return new DoorCheckOutCommand();
                case VisionlineApiCommands.MemberCancel:
                    return new CancelUserCommand();
                default:
                    // DoorEmergencyOpen and DoorStandOpen end up here, as does any number cast to
                    // the enum that is not a defined member.
                    throw new ArgumentException("Command needs a value: " + command);
            }
        }

        public static DoorEmergencyOpenCommand CreateCommand(VisionlineApiCommands command, bool enable)
        {
            return new DoorEmergencyOpenCommand(enable);
        }

        public static DoorStandOpenCommand CreateCommand(VisionlineApiCommands command, DateTime? openTime)
        {
            // A null openTime is passed into the command unchanged.
            return new DoorStandOpenCommand(openTime);
        }
    }

    public static class DateTimeExtensions
    {
        public static string ToVisionlineString(this DateTime dateTime)
        {
            // Using the invariant culture keeps digits, separators and the calendar fixed whatever
            // the current thread culture is.
            return dateTime.ToString(Util.VISIONLINE_DATETIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public partial class VisionlineDoorOperation
    {
        private const string guestOperation = "guest";
    }

    public partial class VisionlineDoor
    {
        private const string guestCategory = "guestRoom";
    }
}
