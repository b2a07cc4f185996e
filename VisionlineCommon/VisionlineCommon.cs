/*
 * Plain property-bag classes whose lower-case property names match JSON field names, so a
 * serializer such as Newtonsoft.Json can map request and response bodies onto them by name. They
 * cover alarms, cards, doors, user groups and users, a login pair with its session result, an
 * error body, and callbacks. Each callback has a setup form and a delivered form: the setup form
 * lists the event codes and fields to request, and the delivered form holds lists of event, card
 * and EMI event records. Timestamps are kept as strings, so parsing and time zones are left to
 * callers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using IR.Integriti.DbObjects;
using IR.Util;

namespace VisionlineCommon
{
  #region APIOBJECTS
  /// <summary>
  /// Every constructor here takes no arguments, so a deserializer can create an instance and then
  /// fill it through the public setters. Here completed is a plain bool, so an alarm whose body
  /// omits it reads as not completed.
  /// </summary>
  [Serializable]
  public class VisionlineAlarm
  {
    public VisionlineAlarm() { }
    public string id { get; set; }
    public string alarmType { get; set; }
    public string alarmText { get; set; }
    public string alarmTime { get; set; }
    public string card { get; set; }
    public string cardHolder { get; set; }
    public string door { get; set; }
    public Boolean completed { get; set; }
    public string completionTime { get; set; }
    public string completionUser { get; set; }
    public string updateTime { get; set; }
  }

  [Serializable]
  public class VisionlineCard
  {
    public VisionlineCard() { }
    public string id { get; set; }
    public string cardHolder { get; set; }
    public string created { get; set; }
    public string startTime { get; set; }
    public string expireTime { get; set; }
    public Boolean cancelled { get; set; }
    public string format { get; set; }
    /// <summary>
    /// The lists stay null until assigned or filled from JSON, so callers must check for null
    /// before iterating joiners, doorOperations or serialNumbers.
    /// </summary>
    public List<string> joiners { get; set; }
    public List<VisionlineDoorOperation> doorOperations { get; set; }
    /// <summary>
    /// The nullable types let a field missing from the body stay null, which is distinct from an
    /// explicit zero count or false flag.
    /// </summary>
    public int? numberofIssuedCards { get; set; }
    public List<string> serialNumbers { get; set; }
    public bool? pendingAutoUpdate { get; set; }
    public string timeSchedule { get; set; }
  }

  [Serializable]
  public partial class VisionlineDoorOperation
  {
    public VisionlineDoorOperation() { }
    public string operation { get; set; }
    public List<string> doors { get; set; }
    public List<string> doorGroups { get; set; }
    /// <summary>
    /// Uses C# string ==, an ordinal case-sensitive comparison against guestOperation. For example
    /// "Guest" never matches "guest", and a null operation matches only when guestOperation is also
    /// null.
    /// </summary>
    public bool IsGuestOperation
    {
      get
      {
        return operation == guestOperation;
      }
    }
  }

  [Serializable]
  public partial class VisionlineDoor
  {
    public VisionlineDoor() { }
    public string id { get; set; }
    public Boolean allowOnOff { get; set; }
    public Boolean autoLock { get; set; }
    public string doorCategory { get; set; }
    /// <summary>
    /// Works the same way as IsGuestOperation, comparing doorCategory ordinally with guestCategory.
    /// It is computed on every read and has no setter.
    /// </summary>
    public bool IsGuestDoor
    {
      get
      {
        return doorCategory == guestCategory;
      }
    }
    public string doorGroup { get; set; }
    /// <summary>
    /// These numeric ids are non-nullable, so a door body without them reads as 0 and cannot be
    /// told apart from a real id of 0.
    /// </summary>
    public int doorGroupID { get; set; }
    public int doorID { get; set; }
    public string doorName { get; set; }
    public int doorType { get; set; }
    public int escapeReturnMode { get; set; }
    public int exitButton { get; set; }
    /// <summary>
    /// Open times are held as long, while the other numeric settings use int.
    /// </summary>
    public long exitButtonOpenTime { get; set; }
    public Boolean externalRelayMode { get; set; }
    public string localName { get; set; }
    public Boolean online { get; set; }
    public long openTime { get; set; }
    public int roomIntervalStart { get; set; }
    public int roomIntervalStop { get; set; }
    public string temporaryAccess { get; set; }
  }

  [Serializable]
  public class VisionlineUserGroup
  {
    public VisionlineUserGroup() { }
    public string id { get; set; }
    public List<VisionlineDoorOperation> doorOperations { get; set; }
    public Boolean uniformAccess { get; set; }
    public string expireTime { get; set; }
    public string blockingGroup { get; set; }
    public bool autoBlockInRentedRoom { get; set; }
    public string defaultReportTime { get; set; }
    public bool ignoreDeadbolt { get; set; }
    public bool ignorePrivacy { get; set; }
    public int maxStaffCardsPerUser { get; set; }
    public bool syncWithActiveDirectory { get; set; }
    public string timeSchedule { get; set; }
    public string validation { get; set; }
    public string validationTime { get; set; }
  }

  [Serializable]
  public class VisionlineUser
  {
    public VisionlineUser() { }
    public string id { get; set; }
    public string surname { get; set; }
    public string givenName { get; set; }
    public string userGroup { get; set; }
    public string extendedExpireTime { get; set; }
    public Boolean autoDelete { get; set; }
    public string userDetails1 { get; set; }
    public string userDetails2 { get; set; }
    public string userDetails3 { get; set; }
    public string userDetails4 { get; set; }
    public string cellPhone { get; set; }
    public string defaultReportTime { get; set; }
    public string email { get; set; }
    /// <summary>
    /// When the body has no pin or confirmPin, each reads as 0.
    /// </summary>
    public int pin { get; set; }
    public int confirmPin { get; set; }
  }

  public class Credentials
  {
    /// <summary>
    /// Stores both values exactly as passed, with no null or empty checks.
    /// </summary>
    public Credentials(string user, string pass)
    {
      username = user;
      password = pass;
    }
    public string username { get; set; }
    public string password { get; set; }
  }

  public class SessionDetails
  {
    public SessionDetails() { }
    /// <summary>
    /// Stays empty until filled from a response body; nothing in this class produces the id or
    /// accessKey itself.
    /// </summary>
    public string id { get; set; }
    public string accessKey { get; set; }
  }

  public class ErrorData
  {
    public ErrorData() { }
    /// <summary>
    /// Nullable so an error body lacking status or code keeps them null rather than 0.
    /// </summary>
    public int? status { get; set; }
    public int? code { get; set; }
    public string resource { get; set; }
    public List<string> properties { get; set; }
    public string message { get; set; }
    public string developerMessage { get; set; }
  }

  [Serializable]
  public class VisionlineCallbackSetup
  {
    /// <summary>
    /// Creating resources here means a new setup object can have events, cards or emiEvents
    /// assigned straight away without a null check on resources. Those three members are still null
    /// until set.
    /// </summary>
    public VisionlineCallbackSetup()
    {
      resources = new VisionlineCallbackResourcesSetup();
    }
    public VisionlineCallbackResourcesSetup resources { get; set; }
  }

  [Serializable]
  public class VisionlineCallbackResourcesSetup
  {
    public VisionlineCallbackResourcesSetup() { }
    public VisionlineEventCallbackSetup events { get; set; }
    public VisionlineCardCallbackSetup cards { get; set; }
    public VisionlineEMIEventCallbackSetup emiEvents { get; set; }
  }

  [Serializable]
  public class VisionlineEventCallbackSetup
  {
    public VisionlineEventCallbackSetup() { }
    /// <summary>
    /// Holds numeric event codes to subscribe to; a null list is serialized as null rather than as
    /// an empty array.
    /// </summary>
    public List<int> eventCode { get; set; }
    public List<string> fields { get; set; }
  }

  [Serializable]
  public class VisionlineCardCallbackSetup
  {
    public VisionlineCardCallbackSetup() { }
    public List<string> fields { get; set; }
  }

  [Serializable]
  public class VisionlineEMIEventCallbackSetup
  {
    public VisionlineEMIEventCallbackSetup() { }
    public List<string> fields { get; set; }
  }

  [Serializable]
  public class VisionlineCallback
  {
    /// <summary>
    /// Like the setup form, it starts with a non-null resources, but the three record lists inside
    /// it remain null until filled.
    /// </summary>
    public VisionlineCallback()
    {
      resources = new VisionlineCallbackResources();
    }
    public string id { get; set; }
    public VisionlineCallbackResources resources { get; set; }
  }

  [Serializable]
  public class VisionlineCallbackResources
  {
    public VisionlineCallbackResources() { }
    public List<VisionlineEventCallback> events { get; set; }
    public List<VisionlineCardCallback> cards { get; set; }
    public List<VisionlineEMIEventCallback> emiEvents { get; set; }
  }

  [Serializable]
  public class VisionlineEventCallback
  {
    public VisionlineEventCallback() { }
    public string doorID { get; set; }
    public string registrationNumber { get; set; }
    public string eventTime { get; set; }
    public int eventCode { get; set; }
    public string cardNameID { get; set; }
    /// <summary>
    /// Here repeatFlags is a single bool, so a record without it reads as false.
    /// </summary>
    public Boolean repeatFlags { get; set; }
  }

  [Serializable]
  public class VisionlineCardCallback
  {
    public VisionlineCardCallback() { }
    public string registrationNumber { get; set; }
    /// <summary>
    /// By default Newtonsoft reads an enum from either its number or a matching member name, and a
    /// name string that matches no member throws during deserialization.
    /// </summary>
    public CardStatusEnum status { get; set; }
    public string cancelTime { get; set; }
    public string mainGuestRoom { get; set; }
    public string cardNameID { get; set; }
    public string issueTime { get; set; }
    public string startTime { get; set; }
    public string expireTime { get; set; }
    public string expireTimeOnline { get; set; }
    public string serialNumber { get; set; }
  }

  [Serializable]
  public class VisionlineEMIEventCallback
  {
    public VisionlineEMIEventCallback() { }
    public string doorID { get; set; }
    public int eventCode { get; set; }
    public string registrationNumber { get; set; }
    public string expireTime { get; set; }
    /// <summary>
    /// This mainGuestRoom is an int, while VisionlineCardCallback holds mainGuestRoom as a string.
    /// Values copied between the two types need conversion, and an absent room reads as 0.
    /// </summary>
    public int mainGuestRoom { get; set; }
    public string userGroupID { get; set; }
    public List<string> suiteRooms { get; set; }
    public Boolean firstEntry { get; set; }
  }

  #endregion  // APIOBJECTS
}
