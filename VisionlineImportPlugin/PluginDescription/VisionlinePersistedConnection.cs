using IR.Integration.Util;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisionlineCommon;
using VisionlineImportPlugin.General;
using Timer = System.Threading.Timer;

namespace VisionlineImportPlugin.PluginDescription
{
    public class VisionlinePersistedConnection
    {
        #region Constructors

        public VisionlinePersistedConnection()
        {

        }

        #endregion

        /// <summary>
        /// A connection moves between the active and paused sets by removing it from one before
        /// adding it to the other. Both sets are only changed under ms_Lock.
        /// </summary>
        public static Dictionary<Guid, VisionlineConnectionDetails> s_activePersistedConnections = new Dictionary<Guid, VisionlineConnectionDetails>();
		private static Dictionary<Guid, VisionlineConnectionDetails> s_pausedPersistedConnections = new Dictionary<Guid, VisionlineConnectionDetails>();
        private static readonly object ms_Lock = new object();
        /// <summary>
        /// The sweep first runs 60 seconds after the type is loaded and then every 60 seconds.
        /// PausePersistedConnection pulls the next sweep forward to 10 seconds, and each new pause
        /// restarts that 10 second countdown.
        /// </summary>
        private static Timer s_pausedCheckorRestoringTimer = new Timer(CheckConnectThread, null, 60000, 60000);  // Every 60 seconds

        private static IR.Integriti.Integration.Interface.IHostInterface PluginHelper => VisionlineImportPluginDescription.HostInterface;

        #region API Methods

        /// <summary>
        /// This is the per-device state. Running is shared between the thread that stops the
        /// connection and its listener thread.
        /// </summary>
        public class VisionlineConnectionDetails : ConnectionDetails
        {
            public VisionlineCommon.DatabaseManager DatabaseManager { get; set; } = null;
            public ServerConnectionDetails ServerData { get; set; } = null;
            public Thread CheckCallbackThread { get; set; } = null;
            public bool Running { get; set; } = false;
            public List<VisionlineAlarmType> AlarmTypes { get; set; } = new List<VisionlineAlarmType>();
            public DateTimeOffset LastUpdatedDoors { get; set; } = new DateTimeOffset();
            public List<VisionlineDoor> Doors { get; set; } = new List<VisionlineDoor>();
            public Dictionary<int, List<VisionlineDoor>> GuestDoorToCommonDoors { get; set; } = new Dictionary<int, List<VisionlineDoor>>();
            public string CallbackId { get; set; }
            public VisionlineWebService WebService { get; set; }
            public List<CardStatusEnum> ValidCardChangeTypes { get; set; } = new List<CardStatusEnum>();
            public IApi IntegritiApi { get; set; }
            public DateTimeOffset LastHeartbeat { get; set; }
        }

        public static bool PersistedConnectionEnabled(Guid deviceId)
        {
            if (s_activePersistedConnections.ContainsKey(deviceId)) return true;
            return s_pausedPersistedConnections.ContainsKey(deviceId);
        }

        /// <summary>
        /// This only registers the client. Nothing connects until BeginPersistedConnection.
        /// </summary>
        public static void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI)
        {
            PluginHelper.CheckLicense(19, false);

            var savedServerClient = CreateConnectionDetails(device);
            savedServerClient.IntegritiApi = integritiAPI;

            // Save the client into the list of active clients
            lock (ms_Lock)
            {
                s_activePersistedConnections[savedServerClient.DeviceId] = savedServerClient;
            }
        }
        private static VisionlineConnectionDetails CreateConnectionDetails(DeviceInfo serverInfo)
        {
            var serverData = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(serverInfo.Attributes);
            var serverClient = new VisionlineConnectionDetails();
            serverClient.ServerData = serverData.ConnectionDetails;
            serverClient.DeviceId = serverInfo.Id;
            serverClient.Device = serverInfo;
            serverClient.Name = serverInfo.Name;
            // ValidCardStatusChanges holds comma separated status names, which are turned into the
            // filter used by ProcessCardChangeEvent.
            serverClient.ValidCardChangeTypes = Misc.ConvertCommaSeparatedStringToEnumList<CardStatusEnum>(serverData.ConnectionDetails.ValidCardStatusChanges);
            return serverClient;
        }

        public static void BeginPersistedConnection(DeviceInfo deviceInfo)
        {
            // Only devices registered through AssignDeviceIntegritiAPI are started. Unknown ids
            // are ignored.
            if (!s_activePersistedConnections.TryGetValue(deviceInfo.Id, out var serverClient)) return;

            serverClient.WebService = new VisionlineWebService(serverClient.ServerData.Address, serverClient.ServerData.Port, serverClient.ServerData.Username, serverClient.ServerData.Password, new LoggingOracle(VisionlineImportPluginDescription.IntegrationName, PluginHelper, serverClient.ServerData.LogLevel));

            // Connect has already reported the failure, so the device is paused without also being
            // marked offline. The timer then retries it.
            if (!Connect(serverClient)) PausePersistedConnection(serverClient, false);
        }

        private static bool Connect(VisionlineConnectionDetails serverClient)
        {
            try
            {
                // On reconnect the previous database connection is ended before it is replaced.
                if (serverClient.DatabaseManager != null)
                {
                    serverClient.DatabaseManager.EndConnection();
                    serverClient.DatabaseManager = null;
                }

                serverClient.DatabaseManager = new VisionlineCommon.DatabaseManager(serverClient.IntegritiApi);

                // The order matters: the device is marked connecting, doors and alarms are
                // refreshed, users are imported, callbacks are subscribed, and only then is the device marked
                // connected. Any exception, including a failed subscription, is reported as a
                // connection failure.
                serverClient.IntegritiApi.SetDeviceConnecting(serverClient.Device);
                VisionlineImportHelpers.RefreshDoorsAndAlarms(serverClient);
                VisionlineUserImporter.InitialImportUsers(serverClient);

                if (!StartPersistedConnection(serverClient))
                    throw new Exception("Failed to start connection to Visionline WebService");

                serverClient.IntegritiApi.SetDeviceConnected(serverClient.Device);

                return true;
            }
            catch (Exception e)
            {
                serverClient.IntegritiApi.SetDeviceConnectionFailed(serverClient.Device, e);
                return false;
            }
        }
        #endregion

        #region Stop Persisted Connection

        public static void StopPersistedConnection(Guid deviceId)
        {
            VisionlineConnectionDetails pausedClient;
            VisionlineConnectionDetails serverClient;
            // If the client is currently paused, then stop the pausedCheckOrResoring  from waking the thread
            lock (ms_Lock)
            {
                // Removing the device from the paused set stops the timer from reconnecting it.
                if (s_pausedPersistedConnections.TryGetValue(deviceId, out pausedClient))
                {
                    s_pausedPersistedConnections.Remove(deviceId);
                }

                if (s_activePersistedConnections.TryGetValue(deviceId, out serverClient))
                {
                    s_activePersistedConnections.Remove(deviceId);
                }
            }

            // The device is ended and reported disconnected whether it was active or paused. A
            // device in neither set reports nothing.
            VisionlineConnectionDetails clientInfo = serverClient ?? pausedClient;

            if (clientInfo != null)
            {
                EndPersistedConnection(clientInfo);
                clientInfo.IntegritiApi.SetDeviceDisconnected(clientInfo.Device);
            }
        }

        /// <summary>
        /// Disconnects the persisted connection and releases the web service and database connections.
        /// </summary>
        private static void EndPersistedConnection(VisionlineConnectionDetails serverClient)
        {
            DisconnectPersistConnection(serverClient);
            // This is cleared only after DisconnectPersistConnection has used it to revoke the
            // subscription.
            serverClient.CallbackId = "";

            if (serverClient.WebService != null)
            {
                serverClient.WebService.Dispose();
                serverClient.WebService = null;
            }

            if (serverClient.DatabaseManager != null)
            {
                serverClient.DatabaseManager.EndConnection();
                serverClient.DatabaseManager = null;
            }
        }

        #endregion

        #region Persisted Connections

        /// <summary>
        /// Aborts the listening thread and revokes the subscription on visionline.
        /// </summary>
        private static void DisconnectPersistConnection(VisionlineConnectionDetails serverClient)
        {
            // Running is cleared before the abort so that the listener's checks see the stop and
            // leave instead of polling again.
            serverClient.Running = false;
            // Kill existing callback listener thread
            if (Thread.CurrentThread != serverClient.CheckCallbackThread)
                serverClient.CheckCallbackThread?.Abort();

            try
            {
                // There is no subscription to revoke when none was created, for example when
                // StartPersistedConnection had nothing to subscribe to. Revoke errors are logged
                // so that teardown still completes.
                if (!string.IsNullOrWhiteSpace(serverClient.CallbackId))
                {
                    VisionlineRequestManager.DeleteCallback(serverClient.WebService, serverClient.CallbackId);
                }
            }
            catch (Exception e)
            {
                serverClient.IntegritiApi.WriteLogMessage("Failed to clean previous integration state. " + serverClient.Device.Name + ". Ref: Touch is unaware of whether a previous persisted connection was active.", e);
            }
        }

        /// <summary>
        /// Pause the paused connection until the connection has been restored
        /// Persisted Connection causes the monitoring to resume again when the rest call 
        /// to visionline is successful
        /// </summary>
        /// <param name="serverClient"></param>
        /// <param name="markDeviceOffline">True to also mark the device as offline</param>
        private static void PausePersistedConnection(VisionlineConnectionDetails serverClient, bool markDeviceOffline)
        {
            DisconnectPersistConnection(serverClient);

            if (markDeviceOffline)
            {
                serverClient.IntegritiApi.SetDeviceOffline(serverClient.Device);
            }

            lock (ms_Lock)
            {
                // Only active connections move to the paused set. A client that is already paused, or
                // stopped, is just disconnected and left where it is, so a device is never in both sets.
                if (!s_activePersistedConnections.ContainsKey(serverClient.DeviceId)) return;

                // Move the connection from the active connections to the paused ones
                s_activePersistedConnections.Remove(serverClient.DeviceId);
                s_pausedPersistedConnections[serverClient.DeviceId] = serverClient;
            }

            // Reschedule the timer to check paused connections in 10 seconds
            s_pausedCheckorRestoringTimer.Change(10 * 1000, 60000); // 60 seconds
        }

        /// <summary>
        /// Checks the paused connections and attempt to restore them
        /// </summary>
        /// <param name="state"></param>
        private static void CheckConnectThread(object state)
        {
			// The lock is held for the whole sweep, including every Connect attempt.
			// StopPersistedConnection therefore waits for a running sweep to finish before it can
			// take a device out of the paused set.
			lock (ms_Lock)
			{
				// This iterates over a copy because restored clients are removed from the paused
				// set inside the loop, and removing from the live collection would break the
				// enumeration.
				foreach (var serverClient in s_pausedPersistedConnections.Values.ToList())
				{
					try
					{
						if (Connect(serverClient))  // The client has started working again so add it back to the list of active connections
						{
							s_pausedPersistedConnections.Remove(serverClient.DeviceId);
							s_activePersistedConnections[serverClient.DeviceId] = serverClient;
							serverClient.IntegritiApi.SetDeviceOnline(serverClient.Device); // Restore availability of device on hosted unit
						}
						else
							DisconnectPersistConnection(serverClient);
					}
					catch
					{
						// just swallow, we don't really care to know why it didn't succeed
					}
				}
			}
		}

        #endregion

        #region Persisted Connection callbacks

        /// <summary>
        /// Subscribes to the callbacks from visionline and starts the thread that watches for them
        /// </summary>
        /// <param name="details">A snapshot of the configuration for this plugin can be used to extract required information to connect.</param>
        private static bool StartPersistedConnection(VisionlineConnectionDetails details)
        {
            details.IntegritiApi.WriteLogMessage(LogLevel.Debug, "Adding Visionline Connection " + details.Device.Name + ".");

            // Nothing to subscribe to
            if (!details.ServerData.LogCardChanges
                && !details.ServerData.ProcessGuestCards && !details.ServerData.ProcessUserCards
                && !details.ServerData.MonitorEvents
                && !details.ServerData.MonitorEMIEvents)
            {
                // The device still counts as connected, but no subscription or listener thread
                // exists.
                return true;
            }

            // Subscribe to callbacks from Visionline in here and monitor the updates that visionline posts. Then push them into the event handler that will process them
            var setup = new VisionlineCommon.VisionlineCallbackSetup();

            if (details.ServerData.LogCardChanges || details.ServerData.ProcessGuestCards || details.ServerData.ProcessUserCards)
            {
                setup.resources.cards = new VisionlineCardCallbackSetup();
            }

            // DeviceAlarmTypes is a comma separated list of integers, for example "12,40" becomes [12,
            // 40]. int.Parse throws on an empty entry such as "12,,40". That happens outside the
            // try below, so it reaches Connect and is reported as a connection failure.
            if (details.ServerData.MonitorEvents && !string.IsNullOrWhiteSpace(details.ServerData.DeviceAlarmTypes))
            {
                setup.resources.events = new VisionlineEventCallbackSetup
                {
                    eventCode = details.ServerData.DeviceAlarmTypes.Split(',').Select(s => int.Parse(s)).ToList()
                };
            }

            if (details.ServerData.MonitorEMIEvents)
            {
                setup.resources.emiEvents = new VisionlineEMIEventCallbackSetup();
            }

            try
            {
                details.CallbackId = VisionlineRequestManager.SetUpCallback(details.WebService, setup);
                // An empty callback id counts as a failure. The method returns false, and Connect
                // turns that into an exception.
                if (string.IsNullOrWhiteSpace(details.CallbackId))
                {
                    throw new Exception("Failed to setup callback with visionline, review the Visionline manual for information on the callback address format.");
                }
            }
            catch (Exception e)
            {
                details.IntegritiApi.WriteLogMessage("Failed to create the callback subscription for " + details.Device.Name + ".", e);
                return false;
            }

            details.IntegritiApi.WriteLogMessage(LogLevel.Debug, "Created callback " + details.CallbackId + " for " + details.Device.Name + ".");

            details.Running = true;
            details.CheckCallbackThread = new Thread(ListenForCallbacks);
            // As a background thread, the listener does not keep the process alive.
            details.CheckCallbackThread.IsBackground = true;
            details.CheckCallbackThread.Start(details);

            return true;
        }

        /// <summary>
        /// Polls visionline for callbacks while the connection is running and processes them
        /// </summary>
        private static void ListenForCallbacks(object state)
        {
            try
            {
                var details = state as VisionlineConnectionDetails;
                // This is only null when the thread was started with a state that is not a
                // VisionlineConnectionDetails.
                if (details == null)
                {
                    PluginHelper.WriteInvalidStateMessage();
                    return;
                }

                while (details.Running)
                {
                    Heartbeat(details);

                    VisionlineCallback callback = null;
                    try
                    {
                        callback = VisionlineRequestManager.GetCallback(details.WebService, details.CallbackId);
                        // If the connection was stopped while this request was in flight, the
                        // result is dropped without being processed.
                        if (!details.Running)
                        {
                            return;
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        // The runtime raises an abort again when this block ends, so the listener
                        // still ends even when Running is set. The check only decides whether to
                        // leave quietly.
                        if (!details.Running)
                        {
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        details.IntegritiApi.WriteLogMessage("Failed to retrieve callbacks for " + details.Device.Name + ".", e);
                        // Only a failure to fetch callbacks takes the device offline and pauses
                        // it. The pause cannot abort this thread, so the listener ends by
                        // returning here.
                        PausePersistedConnection(details, true);
                        return;
                    }

                    // One try covers the whole batch. An item that throws is logged, the rest of
                    // that callback (including its events and EMI events) is skipped, and polling
                    // goes on.
                    try
                    {
                        if (callback?.resources?.cards != null)
                        {
                            foreach (var cardChange in callback.resources.cards)
                            {
                                ProcessCardChangeEvent(cardChange, details);
                            }
                        }

                        if (callback?.resources?.events != null)
                        {
                            foreach (var eventData in callback.resources.events)
                            {
                                ProcessEvent(details, eventData);
                            }
                        }

                        if (callback?.resources?.emiEvents != null)
                        {
                            foreach (var emiEvent in callback.resources.emiEvents)
                            {
                                ProcessEMIEvent(details, emiEvent);
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        if (!details.Running)
                        {
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        details.IntegritiApi.WriteLogMessage("Failed to process callbacks for " + details.Device.Name + ".", e);
                    }
                }
            }
            catch (Exception e)
            {
                PluginHelper.WriteLogMessage("The callback listener failed", e);
            }
            finally
            {
                // This runs on every exit, including early returns and aborts.
                PluginHelper.WriteLogMessage(LogLevel.Information, "The callback listener has stopped");
            }
        }

        #region Actions/Triggers

        /// <summary>
        /// Writes a heartbeat log message at most once every five minutes.
        /// </summary>
        private static void Heartbeat(VisionlineConnectionDetails details)
        {
            // Time since the last heartbeat was executed
            if (details.LastHeartbeat.AddMinutes(5) > DateTimeOffset.Now) return;

            details.IntegritiApi.WriteLogMessage(LogLevel.Debug, "Processing heartbeat");
            details.LastHeartbeat = DateTimeOffset.Now;
        }

        #endregion

        #region Event Processing

        /// <summary>
        /// Given a card change will update or remove the card on the matching Integriti user
        /// </summary>
        /// <param name="cardChange">The card that has changed</param>
        /// <param name="details">The instance of the visionline connection that has pushed through the change</param>
        public static void ProcessCardChangeEvent(VisionlineCommon.VisionlineCardCallback cardChange, VisionlineConnectionDetails details)
        {
            // The allowed statuses come from ValidCardStatusChanges. When that list is empty,
            // every card change is skipped.
            if (!(details.ValidCardChangeTypes.Contains(cardChange.status)))
            {
                details.IntegritiApi.WriteLogMessage(LogLevel.Debug, string.Format("Skipping processing of card change ({0}={1}:{2})", cardChange.cardNameID, cardChange.status, cardChange.serialNumber));
                return;
            }

            if (details.ServerData.LogCardChanges)
            {
                details.IntegritiApi.WriteLogMessage(LogLevel.Information, $"Received card change for card '{cardChange.cardNameID}': status {cardChange.status}, registration {cardChange.registrationNumber}, room {cardChange.mainGuestRoom}, start {cardChange.startTime}, end {cardChange.expireTime}, number '{cardChange.serialNumber}'", details.Device, null, (Transitions)8002, (Levels)3, DateTimeOffset.Now);
            }

            if (!details.ServerData.ProcessGuestCards && !details.ServerData.ProcessUserCards)
            {
                return;
            }

            // Actually read the card from the DB to get the permissions
            VisionlineCommon.VisionlineCard card = VisionlineRequestManager.GetCard(details.WebService, cardChange.cardNameID);
            bool isGuestCard = card != null && Util.IsGuestCard(card);
            if (card?.cardHolder != null)
            {
                // The guest and user filters only apply when the card has a holder. A card without
                // one always goes on to removal by card key.
                if ((!details.ServerData.ProcessGuestCards && isGuestCard) || (!details.ServerData.ProcessUserCards && !isGuestCard))
                {
                    // The card belongs to a kind of holder that is not being processed
                    return;
                }
            }

            // Cards that could not be found in visionline, or are no longer plainly assigned, are removed from their user
            if (string.IsNullOrWhiteSpace(card?.cardHolder) || cardChange.status != CardStatusEnum.Valid || card.cancelled)
            {
                ProcessCard(details, card, cardChange.serialNumber);
                return;
            }

            ProcessCardChange(details, cardChange.cardNameID);
        }

        /// <summary>
        /// Removes the card from the user that holds it, and deletes the user when configured to and no cards remain
        /// </summary>
        /// <param name="details">The details of the server connection</param>
        /// <param name="card">Visionline Card to process</param>
        /// <param name="cardNumber">The number of the card to remove</param>
        private static void ProcessCard(VisionlineConnectionDetails details, VisionlineCommon.VisionlineCard card, string cardNumber)
        {
            byte[] cardKey = StreamConversion.Convert(cardNumber, details.ServerData.CardDataFormat);

            User user = null;
            // Without a holder, the user is found by card key. Otherwise the user is found by
            // the id combined from the holder and the card id.
            if (string.IsNullOrWhiteSpace(card?.cardHolder))
            {
                user = details.DatabaseManager.GetUserFromCardKey(cardKey);
            }
            else
            {
                user = details.DatabaseManager.GetEntityWithVisionlineId<User>(DatabaseManager.GetUserCacheId(card.cardHolder, card.id));
            }

            if (user == null)
            {
                return;
            }

            // Cards are matched byte for byte against the key built from the card number in the
            // configured format.
            user.Cards.RemoveAll(c => c.CardData.SequenceEqual(cardKey));

            if (details.ServerData.CardRemovedAction == CardRemovedAction.DeleteUser)
            {
                // A user is deleted only when no cards remain and
                // the user has a Visionline id. Otherwise the user is saved
                // without the card.
                if (!user.Cards.Any() && !string.IsNullOrWhiteSpace(Util.GetVisionlineId(user)))
                {
                    details.DatabaseManager.DeleteEntity(user);
                    details.IntegritiApi.WriteLogMessage(LogLevel.Information, $"Deleted user {user.Name} user id = {user.Id} as it has no cards left", details.Device, null, (Transitions)8005, (Levels)3, DateTimeOffset.Now);
                    return;
                }
            }

            details.DatabaseManager.EditEntity(user, details.ServerData.EditReason);
            details.IntegritiApi.WriteLogMessage(LogLevel.Information, $"Removed card '{cardNumber}' from user {user.Name} user id = {user.Id}", details.Device, null, (Transitions)8004, (Levels)3, DateTimeOffset.Now);
        }

        /// <summary>
        /// Fetches the card from visionline and updates the users that hold it
        /// </summary>
        /// <param name="details">The details of the server connection</param>
        /// <param name="cardId">The serial code of the card that has changed</param>
        private static void ProcessCardChange(VisionlineConnectionDetails details, string cardId)
        {
            // Sleep before processing as Visionline needs time to process the card keys
            if (details.ServerData.CardProcessingDelay > 0)
            {
                // The delay is in milliseconds and blocks the listener thread, so later callbacks
                // wait until it has passed.
                Thread.Sleep(details.ServerData.CardProcessingDelay);
            }

            // Fetch the card
            VisionlineCommon.VisionlineCard visionlineCard = VisionlineRequestManager.GetCard(details.WebService, cardId);

            var cardIdToUser = new Dictionary<string, User>();
            string userCacheId = DatabaseManager.GetUserCacheId(visionlineCard.cardHolder, visionlineCard.id);
            var cardUser = details.DatabaseManager.GetEntityWithVisionlineId<User>(userCacheId);
            if (cardUser != null)
            {
                // The existing user, if any, is passed in keyed by the same combined id that
                // UpdateUsersFromCards receives the card with.
                cardIdToUser.Add(userCacheId, cardUser);
            }
            List<User> users = VisionlineUserImporter.UpdateUsersFromCards(details, new List<VisionlineCard> { visionlineCard }, cardIdToUser, false);
            foreach (var user in users)
            {
                // A failure for one user is logged twice, once as a device event and once with the
                // exception. The remaining users are still processed.
                try
                {
                    details.DatabaseManager.EditEntity(user, details.ServerData.EditReason);
                    details.IntegritiApi.WriteLogMessage(LogLevel.Information, $"Processing card changed for user {user.Name} user id = {user.Id}", details.Device, null, (Transitions)8004, (Levels)3, DateTimeOffset.Now);
                }
                catch (Exception e)
                {
                    details.IntegritiApi.WriteLogMessage($"Failed to process card changed for user {user.Name} user id = {user.Id}. {e.Message}", details.Device, null, (Transitions)8006, (Levels)3, DateTimeOffset.Now);
                    details.IntegritiApi.WriteLogMessage("Failed to process card change for user " + user.Name + "[" + user.Id + "]", e);
                }
            }
        }

        /// <summary>
        /// Given an event from visionline, apply the paramterised priority and assign the integriti event and then
        /// write the integriti log to the target device
        /// </summary>
        /// <param name="eventData"></param>
        public static void ProcessEvent(VisionlineConnectionDetails details, VisionlineEventCallback eventData)
        {
            // Configured alarm types come before the built-in ones, so a configured type wins when
            // both share the same id. Unknown types get a fallback named after the event code.
            VisionlineAlarmType foundAlarm = details.AlarmTypes.Concat(VisionlineAlarmType.DefaultAlarmTypes).Distinct().FirstOrDefault(a => a.id == eventData.eventCode);  // Check for an alarm with the specified activate and device events
            if (foundAlarm == null)
            {
                foundAlarm = new VisionlineAlarmType(eventData.eventCode, eventData.eventCode.ToString());
            }

            // This uses the event's own UTC time, while EMI events below are stamped with the time
            // they are processed.
            details.IntegritiApi.WriteLogMessage(details.Device, null, foundAlarm.name, string.Format("{0}: Event source({1}) - eventDate({2}), eventServer({3})",
                                                foundAlarm.id,
                                                eventData.doorID,
                                                eventData.eventTime,
                                                eventData.registrationNumber), Transitions.Triggered, Util.ConvertStringToDateTime(eventData.eventTime));
        }

        public static void ProcessEMIEvent(VisionlineConnectionDetails details, VisionlineEMIEventCallback eventData)
        {
            details.IntegritiApi.WriteLogMessage(details.Device, null, eventData.eventCode + " - ", string.Format("EMI event({0}) - source({1})",
                                                eventData.registrationNumber,
                                                eventData.doorID), Transitions.Triggered, DateTimeOffset.Now);
        }

        #endregion
    }
    #endregion
}
