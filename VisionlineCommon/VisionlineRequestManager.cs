using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Security.Policy;

namespace VisionlineCommon
{
    public static class VisionlineRequestManager
    {
        /// <summary>
        /// Null members are left out of every serialized body, which keeps payloads small but means
        /// a null value cannot be used to clear a field on the server.
        /// </summary>
        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore, // this does make serialized objects smaller, but it also means objects cannot be deserialized
            // back into the same state. If changing this, the client code should be updated accordingly to handle updating an object with null values
            // by deserializing the result of a GET request and updating the specified fields
        };

        /// <summary>
        /// The two timeouts are in milliseconds, so 2 minutes gives 120000 and 15 minutes gives
        /// 900000; they bound the HTTP call itself, not any timeout passed to the server in the
        /// query string.
        /// </summary>
        private static readonly int defaultTimeout = (int)TimeSpan.FromMinutes(2).TotalMilliseconds;
        private static readonly int longTimeout = (int)TimeSpan.FromMinutes(15).TotalMilliseconds;

        /// <summary>
        /// Sends one request and turns the response text into TResponseObject with the shared
        /// settings. It returns null when the body is empty or whitespace; any failure thrown by
        /// the web service call or by JSON parsing reaches the caller unchanged.
        /// </summary>
        private static TResponseObject GetRequestResponseObject<TResponseObject>(VisionlineWebService webService, string httpMethod, string apiEndpointAppendix,
            NameValueCollection queryCollection, string serialisedBody, int timeout) where TResponseObject : class
        {
            string responseString = webService.SendRequest(httpMethod, apiEndpointAppendix, queryCollection, serialisedBody, timeout);

            // An empty or whitespace-only response is not handed to the deserializer and yields
            // null, so callers see "no content" and "JSON null" the same way.
            if (!string.IsNullOrWhiteSpace(responseString))
            {
                return JsonConvert.DeserializeObject<TResponseObject>(responseString, jsonSettings);
            }

            return null;
        }

        /// <summary>
        /// Queries the API service for a list of all defined alarm types
        /// </summary>
        public static List<VisionlineAlarmType> GetVisionlineAlarmTypes(VisionlineWebService webService)
        {
            // Returns null rather than an empty list when the server sends a blank body.
            return GetRequestResponseObject<List<VisionlineAlarmType>>(webService,
                RequestMethod.GET,
                "system/alarms/types",
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a list of all alarms stored on the system since a set time
        /// </summary>
        public static List<VisionlineAlarm> GetAlarmsSinceTime(VisionlineWebService webService, List<VisionlineAlarmType> alarmTypes, DateTime updatedSince, int timeoutSeconds = 30)
        {
            // The server-side wait in seconds travels as the "timeout" query value, while the HTTP
            // call below still uses defaultTimeout; a server wait longer than 2 minutes would
            // outlast the client.
            var queryString = new NameValueCollection
            {
                { Constants.timeoutParam, timeoutSeconds.ToString() },
                { Constants.lastUpdatedParam, updatedSince.ToVisionlineString() },
            };

            // The type filter is added only when at least one type is given, so an empty list asks
            // for alarms of every type. A null list throws here.
            if (alarmTypes.Any())
            {
                // Alarm type ids are joined into one value, for example ids 3 and 7 become "3" +
                // delimiter + "7".
                queryString.Add(Constants.typeFilter, string.Join(Constants.arrayParamDelimiter, alarmTypes.Select(x => x.id)));
            }
            
            return GetRequestResponseObject<List<VisionlineAlarm>>(webService,
                RequestMethod.GET,
                "system/alarms",
                queryString,
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a single user for a given ID
        /// </summary>
        public static VisionlineUser GetUser(VisionlineWebService webService, string id)
        {
            return GetRequestResponseObject<VisionlineUser>(webService,
                RequestMethod.GET,
                "system/member/" + HttpUtility.UrlEncode(id),
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a single user group for a given ID
        /// </summary>
        public static VisionlineUserGroup GetUserGroup(VisionlineWebService webService, string id)
        {
            return GetRequestResponseObject<VisionlineUserGroup>(webService,
                RequestMethod.GET,
                "system/member-group/" + HttpUtility.UrlEncode(id),
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a single card for a given ID
        /// </summary>
        public static VisionlineCard GetCard(VisionlineWebService webService, string id)
        {
            return GetRequestResponseObject<VisionlineCard>(webService,
                RequestMethod.GET,
                "system/card/" + HttpUtility.UrlEncode(id),
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a list of all cards associated with a user for a given user name
        /// </summary>
        public static List<VisionlineCard> GetValidCardsForUser(VisionlineWebService webService, string cardHolder)
        {
            NameValueCollection queryString = new NameValueCollection
            {
                { Constants.memberFilter, cardHolder },
                { Constants.validAtParam, DateTime.Now.ToVisionlineString() },
            };

            return GetRequestResponseObject<List<VisionlineCard>>(webService,
                RequestMethod.GET,
                "system/card",
                queryString,
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Queries the API service for a list of all cards that are allowed to access a given door ID
        /// </summary>
        public static List<VisionlineCard> GetValidCardsForDoor(VisionlineWebService webService, string doorId)
        {
            NameValueCollection queryString = new NameValueCollection
            {
                { Constants.doorFilter, doorId },
                { Constants.validAtParam, DateTime.Now.ToVisionlineString() },
            };

            return GetRequestResponseObject<List<VisionlineCard>>(webService,
                RequestMethod.GET,
                "system/card",
                queryString,
                "", // no body
                defaultTimeout);
        }

        /// <summary>
        /// Queries the api service for a list of all of the doors in a given group
        /// </summary>
        public static List<VisionlineDoor> GetDoors(VisionlineWebService webService, string doorGroup)
        {
            NameValueCollection queryString = new NameValueCollection();

            // A null, empty or whitespace group name adds no filter, so the request lists doors
            // across all groups.
            if (!string.IsNullOrWhiteSpace(doorGroup))
            {
                queryString.Add(Constants.groupFilter, doorGroup);
            }
            
            return GetRequestResponseObject<List<VisionlineDoor>>(webService,
                RequestMethod.GET,
                "system/door",
                queryString,
                "", // no body
                defaultTimeout);
        }

        /// <summary>
        /// Queries the API service for a given door's information from its ID
        /// </summary>
        public static VisionlineDoor GetDoor(VisionlineWebService webService, string doorId)
        {
            return GetRequestResponseObject<VisionlineDoor>(webService,
                RequestMethod.GET,
                "system/door/" + HttpUtility.UrlEncode(doorId),
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }
        
        /// <summary>
        /// Sends an updated VisionlineCard instance via a POST request to the API service, updating the user's card 
        /// </summary>
        public static void UpdateCard(VisionlineWebService webService, VisionlineCard card)
        {
            // The card id is formatted with ToString before encoding, so a null Id throws here
            // before any request is sent. The response body is ignored.
            webService.SendRequest(RequestMethod.POST,
                "system/card/" + HttpUtility.UrlEncode(card.id.ToString()),
                new NameValueCollection(), // no parameters
                JsonConvert.SerializeObject(card, jsonSettings),
                defaultTimeout);
        }

        /// <summary>
        /// Sends a serialised representation of a new user via a PUT request to the API service, in order
        /// to create a new user on the Visionline system with the corresponding details
        /// </summary>
        public static bool CreateUser(VisionlineWebService webService, VisionlineUser user)
        {
            // Success here means only that the server returned a non-blank body that parsed to a
            // non-null list; the contents of the list are not checked.
            return GetRequestResponseObject<List<VisionlineUser>>(webService,
                RequestMethod.PUT,
                "system/member/" + HttpUtility.UrlEncode(user.id),
                new NameValueCollection(), // no parameters
                JsonConvert.SerializeObject(user, jsonSettings),
                defaultTimeout) != null;
        }

        /// <summary>
        /// Sends a serialised representation of the modified user via a POST request to the API service,
        /// updating the users values with the data being sent
        /// </summary>
        public static bool UpdateUser(VisionlineWebService webService, VisionlineUser user)
        {
            // As with creation, a non-null parsed list counts as success, and an empty or
            // whitespace response reports false.
            return GetRequestResponseObject<List<VisionlineUser>>(webService,
                RequestMethod.POST,
                "system/member/" + HttpUtility.UrlEncode(user.id),
                new NameValueCollection(), // no parameters
                JsonConvert.SerializeObject(user, jsonSettings),
                defaultTimeout) != null;
        }

        /// <summary>
        /// Deletes a single user object at a certain ID 
        /// </summary>
        public static VisionlineUser DeleteUser(VisionlineWebService webService, string id)
        {
            return GetRequestResponseObject<VisionlineUser>(webService,
                RequestMethod.DELETE,
                "system/member/" + id,
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }

        /// <summary>
        /// Sends a serialised callback setup object via the API serivce, creating a new callback
        /// </summary>
        public static string SetUpCallback(VisionlineWebService webService, VisionlineCallbackSetup callbackSetup)
        {
            // The pattern match is false when the response is blank or parses to null, and in that
            // case the method falls through to the empty-string return.
            if(GetRequestResponseObject<VisionlineCallback>
                (webService, 
                RequestMethod.POST, 
                "system/callback", 
                new NameValueCollection(), // no parameters
                JsonConvert.SerializeObject(callbackSetup, jsonSettings),
                defaultTimeout) is VisionlineCallback callback)
            {
                return callback.id;
            }

            // An empty string, never null, signals that no callback id came back, so callers can
            // test with string.IsNullOrEmpty.
            return "";
        }

        /// <summary>
        /// Queries the API service for a given callback's details from its ID
        /// </summary>
        public static VisionlineCallback GetCallback(VisionlineWebService webService, string callbackId)
        {
            // A callback read uses the 15 minute timeout rather than the 2 minute one, so the call
            // can stay open far longer than the other requests before the HTTP call gives up.
            return GetRequestResponseObject<VisionlineCallback>(webService,
                RequestMethod.GET,
                "system/callback/" + callbackId,
                new NameValueCollection(), // no parameters
                "", // no body
                longTimeout);
        }

        /// <summary>
        /// Deletes a callback on the API service for a given callback ID
        /// </summary>
        public static void DeleteCallback(VisionlineWebService webService, string callbackId)
        {
            webService.SendRequest(RequestMethod.DELETE,
                "system/callback/" + callbackId,
                new NameValueCollection(), // no parameters
                "", // no body
                defaultTimeout);
        }

        /// <summary>
        /// Sends an API Command containing a 'Door Open' command for a given door ID
        /// </summary>
        public static void SendDoorOpenCommand(VisionlineWebService webService, string doorId, int timeout)
        {
            // The door's timeout is sent as a query value, separate from the fixed HTTP timeout
            // used for the call.
            NameValueCollection queryString = new NameValueCollection()
            {
                { Constants.timeoutParam, timeout.ToString() },
            };

            webService.SendRequest(RequestMethod.POST,
                "system/door/" + HttpUtility.UrlEncode(doorId),
                queryString,
                JsonConvert.SerializeObject(ApiCommandFactory.CreateCommand(VisionlineApiCommands.DoorOpen), jsonSettings),
                defaultTimeout);
        }

        /// <summary>
        /// Sends an API Command containing the emergency open for a given door id 
        /// </summary>
        public static void SendEmergencyOpenCommand(VisionlineWebService webService, string doorId, bool enabled, int timeout)
        {
            NameValueCollection queryString = new NameValueCollection()
            {
                { Constants.timeoutParam, timeout.ToString() },
            };

            webService.SendRequest(RequestMethod.POST,
                "system/door/" + HttpUtility.UrlEncode(doorId),
                queryString,
                JsonConvert.SerializeObject(ApiCommandFactory.CreateCommand(VisionlineApiCommands.DoorEmergencyOpen, enabled), jsonSettings),
                defaultTimeout);
        }

        /// <summary>
        /// Sends an API Command containing the 'Check Out' command for a given door ID
        /// </summary>
        public static void SendCheckOutCommand(VisionlineWebService webService, string doorId, int timeout)
        {
            NameValueCollection queryString = new NameValueCollection();

            queryString.Add(Constants.timeoutParam, timeout.ToString());

            webService.SendRequest(RequestMethod.POST,
                "system/door/" + HttpUtility.UrlEncode(doorId),
                queryString,
                JsonConvert.SerializeObject(ApiCommandFactory.CreateCommand(VisionlineApiCommands.DoorCheckOut), jsonSettings),
                defaultTimeout);
        }

        /// <summary>
        /// Sends an API Command containing the 'Stand Open' command, allowing the door to stand open for a pre-configured stand-open time 
        /// </summary>
        public static void SendStandOpenCommand(VisionlineWebService webService, string doorId, DateTime? openTime, int timeout)
        {
            NameValueCollection queryString = new NameValueCollection();

            queryString.Add(Constants.timeoutParam, timeout.ToString());

            // A null openTime is passed through to the command factory as it is.
            DoorStandOpenCommand command = ApiCommandFactory.CreateCommand(VisionlineApiCommands.DoorStandOpen, openTime);

            webService.SendRequest(RequestMethod.POST,
                "system/door/" + HttpUtility.UrlEncode(doorId),
                queryString,
                JsonConvert.SerializeObject(command, jsonSettings),
                defaultTimeout);
        }

        /// <summary>
        /// Sends an API Command containing the 'Encode Card' command, activating an encoder to encode the cards 
        /// </summary>
        public static void EncodeNewCard(VisionlineWebService webService, string encoderId, VisionlineCard card)
        {
            // Encoding is a POST to the card collection with a command and an encoder id in the
            // query string; the card itself is the JSON body.
            NameValueCollection queryString = new NameValueCollection()
            {
                { Constants.commandParam, Constants.commandEncode },
                { Constants.encoderIdParam, encoderId },
            };

            webService.SendRequest(RequestMethod.POST,
                "system/card",
                queryString,
                JsonConvert.SerializeObject(card, jsonSettings),
                defaultTimeout);
        }
        
        /// <summary>
        /// Sends an API Command containing the 'Cancel User' command, allowing a user to be cancelled in the Visionline system without being deleted.
        /// </summary>
        public static void CancelUser(VisionlineWebService webService, string userId)
        {
            // Cancelling is a POST of a command object to the member's own path, which keeps the
            // member on the server, unlike a DELETE.
            webService.SendRequest(RequestMethod.POST,
                "system/member/" + HttpUtility.UrlEncode(userId),
                new NameValueCollection(),
                JsonConvert.SerializeObject(ApiCommandFactory.CreateCommand(VisionlineApiCommands.MemberCancel), jsonSettings),
                defaultTimeout);
        }
    }
}
