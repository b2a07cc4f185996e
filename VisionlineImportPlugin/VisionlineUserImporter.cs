/*
 * Imports Visionline cards, users and doors into Integriti users. InitialImportUsers refreshes the
 * door list and the map from guest room number to common doors, then loads the Integriti user
 * cache. It then runs the update pass, the create pass, or both. Each pass turns Visionline cards
 * into User objects through UpdateUsersFromCards, and the collected users are then saved one by
 * one. The door list, the room map and the user cache live on the connection details and are
 * shared by every step. Doors have to be loaded before cards are turned into permissions, because
 * the guest-room expansion reads that map.
 */
using IR.Integration.Util;
using IR.Integriti.DbObjects;
using IR.Integriti.DbObjects.CustomFieldDescriptors;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VisionlineCommon;
using static VisionlineImportPlugin.PluginDescription.VisionlinePersistedConnection;

namespace VisionlineImportPlugin
{
	public static class VisionlineUserImporter
	{
		private static IHostInterface _hostInterface {
			get { return PluginDescription.VisionlineImportPluginDescription.HostInterface; }
		}

		private static string _pluginDescriptionName {
			get { return PluginDescription.VisionlineImportPluginDescription.IntegrationName; }
		}

		public static void InitialImportUsers(VisionlineConnectionDetails details)
		{
			var log = details.IntegritiApi;
			var device = details.Device;
			var settings = details.ServerData;

			log.SetIntegritiInterfaceStatusInfo(device, DeviceState.Online, "Creating cache of Integriti Users");

			LoadVisionlineDoors(details);

			// The dictionary and its User objects are shared by both passes. A user changed by the
			// update pass is the same object that the create pass later finds and changes again.
			var integritiUsersByVisId = details.DatabaseManager.GetIntegritiUserCache();
			List<User> usersToEdit = new List<User>();

			// The update pass runs first, and it can delete users straight away, before anything
			// below is saved.
			if (settings.UpdateUsers) usersToEdit.AddRange(UpdateUsersAndGuests(details, integritiUsersByVisId));
			if (settings.CreateUsers) usersToEdit.AddRange(AddUsersToIntegriti(details, integritiUsersByVisId));

			log.SetIntegritiInterfaceStatusInfo(device, DeviceState.Online, "Performing Edits...");
			int editsMade = 0;
			// A failed save is logged and skipped so the remaining users are still saved, and only
			// successful saves are counted.
			foreach (var user in usersToEdit)
			{
				try
				{
					details.DatabaseManager.EditEntity(user, settings.EditReason);
					editsMade += 1;
				}
				catch (Exception ex)
				{
					log.WriteLogMessage("Failed to Edit '" + user.Name + "'", ex);
				}
			}

			if (editsMade > 0)
				log.WriteLogMessage(LogLevel.Information, string.Format("{0} User/Guests Imported from Visionline to Integriti '{1}'", editsMade, device.Name), device, null, Transitions.UsersImported, Levels.Information, DateTimeOffset.Now);
		}


		public static void LoadVisionlineDoors(VisionlineConnectionDetails details)
        {
			// An empty door list always forces a reload, whatever the timestamp says.
			if (details.Doors.Count != 0)
            {
				//let's assume that cache is valid if we have them, for 30 minutes
				if (details.LastUpdatedDoors.AddMinutes(30) > DateTimeOffset.Now) return;
            }

			// Until every door has loaded, the cache counts as stale, so a reload that fails partway
			// is tried again on the next call.
			details.LastUpdatedDoors = new DateTimeOffset();

			details.Doors.Clear();
			details.GuestDoorToCommonDoors.Clear();

			foreach (var doorObj in VisionlineRequestManager.GetDoors(details.WebService, ""))
			{
				var door = VisionlineRequestManager.GetDoor(details.WebService, doorObj.id);

				details.Doors.Add(door);
				
				// A door whose interval ends are both zero serves no guest rooms. Otherwise every
				// room from start to stop inclusive gets this door. For example, start 101 and
				// stop 104 maps rooms 101, 102, 103 and 104, while a start above the stop maps
				// nothing.
				if (door.roomIntervalStart != 0 || door.roomIntervalStop != 0)
				{
					//note there could be a common door that serves a range of guest rooms
					for (int room = door.roomIntervalStart; room <= door.roomIntervalStop; room++)
					{
						if (!details.GuestDoorToCommonDoors.ContainsKey(room))
							details.GuestDoorToCommonDoors[room] = new List<VisionlineDoor>();

						details.GuestDoorToCommonDoors[room].Add(door);
					}
				}
			}

			details.LastUpdatedDoors = DateTimeOffset.Now;
		}

		/// <summary>
		/// Gathers the valid cards of every cached non-guest user, looked up by its cache key, and
		/// hands them to UpdateUsersFromCards. A failure for one user is logged and does not stop
		/// the others.
		/// </summary>
		private static List<User> AddUsersToIntegriti(VisionlineConnectionDetails details, Dictionary<string, User> integritiUsersByVisId)
		{
			var log = details.IntegritiApi;
			var device = details.Device;
			var settings = details.ServerData;

			log.WriteLogMessage(LogLevel.Debug, "Obtaining Visionline Card List for creating Integriti Users '" + device.Name + "'");
			log.SetIntegritiInterfaceStatusInfo(device, DeviceState.Online, "Loading Cards and Users");

			List<VisionlineCard> visionlineCards = new List<VisionlineCard>();

			foreach (var entry in integritiUsersByVisId)
			{
				try
				{
					if (Util.IsIntegUserGuest(entry.Value))
						continue;

					var cards = VisionlineRequestManager.GetValidCardsForUser(details.WebService, entry.Key);

					// With this setting on, a user with no valid cards loses its permission group,
					// permissions and cards and is saved here at once, so it is not among the
					// returned users.
					if (settings.RemoveUsersWithoutCards && (cards == null || cards.Count == 0))
					{
						entry.Value.PermissionGroup = null;
						entry.Value.UserPermissions.Clear();
						entry.Value.Cards.Clear();
						details.DatabaseManager.EditEntity(entry.Value, settings.EditReason);
						continue;
					}

					visionlineCards.AddRange(cards);
				}
				catch (Exception ex)
				{
					log.WriteLogMessage(string.Format("Failed to load Visionline cards for user '{0}' ({1})", entry.Value, entry.Key), ex);
				}
			}

			return UpdateUsersFromCards(details, visionlineCards, integritiUsersByVisId, true);
		}

		/// <summary>
		/// Collects valid cards from each online door. A card that opens several doors appears once
		/// per door, so the list can hold repeats. If any door's request throws, allDoorsRead
		/// becomes false and that door contributes no cards.
		/// </summary>
		private static List<VisionlineCard> GetAllCards(VisionlineConnectionDetails details, out bool allDoorsRead)
		{
			List<VisionlineCard> visionlineCards = new List<VisionlineCard>();
			allDoorsRead = true;

			//According to VLODBC.pdf from Visionline
			//When finding cards Guest Cards may be returned that do not have a unique Owner. 
			//The query will limit Unknown Cards to 1000 because all guest cards share the same Owner Name. 
			//To workaround this use the Doors or Operators tables to list cards instead.
			//Calling GetCards(); is easiest going way, but this will return Unknown Guests.  
			//However, if we get from every door we'll find all guest cards in use

			var enabledDoors = details.Doors.Where(door => door.online);
			foreach (var door in enabledDoors)
			{
				try
				{
					var cards = VisionlineRequestManager.GetValidCardsForDoor(details.WebService, door.id);

					if (cards != null)
					{
						visionlineCards.AddRange(cards);
					}
				}
				catch (Exception)//we'll ocassionaly get an error from visionline when calling GetCards on doors don't ask me why
				{
					allDoorsRead = false;
				}
			}

			return visionlineCards;
		}

		/// <summary>
		/// Returns false, meaning the user should be deleted, only when all of these hold: the
		/// delete option is not NeverDelete, the user has a Visionline id, it is absent from
		/// updatedUsers (matched by Id), and it is a guest. Non-guests, users without a Visionline
		/// id, and every user under NeverDelete return true.
		/// </summary>
		private static bool WasUserUpdated(VisionlineConnectionDetails details, List<User> updatedUsers, User user)
		{
			string visionlineId = Util.GetVisionlineId(user);

			if (details.ServerData.GuestDeleteOption != GuestDeleteOptions.NeverDelete)
			{
				if (!string.IsNullOrWhiteSpace(visionlineId))
				{
					if (!updatedUsers.Any(updated => updated.Id == user.Id))
						return !Util.IsIntegUserGuest(user);
				}
			}

			return true;
		}

		/// <summary>
		/// Builds one User per owner id, which comes from GetUserCacheId on the card holder and
		/// card id. Visionline users and user groups are fetched at most once per holder and per
		/// group within a call. A card that throws is logged and skipped. The result holds each
		/// touched user once.
		/// </summary>
		public static List<User> UpdateUsersFromCards(VisionlineConnectionDetails details, List<VisionlineCard> visCards, Dictionary<string, User> existingIntegUsers, bool clearUserCards)
		{
			Dictionary<string, User> personEditsByExternalPersonId = new Dictionary<string, User>();
			Dictionary<string, VisionlineUser> visUsers = new Dictionary<string, VisionlineUser>();
			Dictionary<string, VisionlineUserGroup> visUserGroups = new Dictionary<string, VisionlineUserGroup>();

			//create user object from card

			foreach (var cardObj in visCards)
			{
				try
				{
					if (CardIsNotValid(cardObj))
					{
						details.IntegritiApi.WriteLogMessage(LogLevel.Debug, $"Skipping Card '{cardObj.id}' Owner '{ (cardObj.serialNumbers == null ? "" : string.Join(", ", cardObj.serialNumbers))}' Active From: '{cardObj.startTime}' Active To: '{cardObj.expireTime}' Blocked: '{cardObj.cancelled}'");
						continue;
					}


					string ownerHash = DatabaseManager.GetUserCacheId(cardObj.cardHolder, cardObj.id);

					User intUser;
					// Lookup order is edits already made in this call, then the existing cache,
					// then a new User tagged with the owner id and the guest flag of the card that
					// created it.
					if (!personEditsByExternalPersonId.TryGetValue(ownerHash, out intUser))
					{
						if (!existingIntegUsers.TryGetValue(ownerHash, out intUser))
						{
							intUser = new User();
							intUser.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME, ownerHash, FieldType.Text);
							intUser.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME, Util.IsGuestCard(cardObj), FieldType.Text);
						}
					}

					// Every card of the same owner overwrites the dates and site, so the last
					// valid card processed decides them.
					intUser.DateStart = Util.ConvertStringToDateTime(cardObj.startTime);
					intUser.DateEnd = Util.ConvertStringToDateTime(cardObj.expireTime);
					intUser.Site = details.DatabaseManager.VisionlineSite;

					VisionlineUser visUser;
					if (!visUsers.TryGetValue(cardObj.cardHolder, out visUser))
					{
						visUsers[cardObj.cardHolder] = visUser = VisionlineRequestManager.GetUser(details.WebService, cardObj.cardHolder);
					}

					VisionlineUserGroup visUserGroup;
					if (!visUserGroups.TryGetValue(visUser.userGroup, out visUserGroup))
					{
						visUserGroups[visUser.userGroup] = visUserGroup = VisionlineRequestManager.GetUserGroup(details.WebService, visUser.userGroup);
					}

					//Edit the Integriti user
					UpdateIntegritiUserDetails(details, intUser, visUser, cardObj);

					//Update cards first
					//set permissions on user
					UpdateUserCardAndPermissions(details, intUser, cardObj, personEditsByExternalPersonId, clearUserCards);

					// Recorded only after UpdateUserCardAndPermissions has run, because that
					// method treats an owner missing from this dictionary as seeing its first card
					// in this call.
					personEditsByExternalPersonId[ownerHash] = intUser;
				}
				catch (Exception ex)
				{
					details.IntegritiApi.WriteLogMessage("Failed to update user" + cardObj?.id, ex);
				}
			}

			return personEditsByExternalPersonId.Values.ToList();
		}

		/// <summary>
		/// A card without a holder is always invalid. The other tests apply only to guest cards: a
		/// guest card with no serial numbers, cancelled, or past its expiry is invalid. A cancelled
		/// or expired non-guest card is still processed.
		/// </summary>
		private static bool CardIsNotValid(VisionlineCard card)
		{
			return
				string.IsNullOrWhiteSpace(card.cardHolder) ||
				((card.serialNumbers == null || !card.serialNumbers.Any() || card.cancelled || DateTime.Now > Util.ConvertStringToDateTime(card.expireTime)) && Util.IsGuestCard(card));
		}

		/// <summary>
		/// The permission group comes from looking up the Visionline user group by its Visionline
		/// id.
		/// </summary>
		public static void UpdateIntegritiUserDetails(VisionlineConnectionDetails details, User integUser, VisionlineUser visUser, VisionlineCard visCard)
		{
			integUser.PermissionGroup = details.DatabaseManager.GetEntityWithVisionlineId<PermissionGroup>(visUser.userGroup);

			if (!String.IsNullOrEmpty(visCard.cardHolder))
			{
				integUser.FirstName = visUser.givenName;
				integUser.SecondName = visUser.surname;
			}
            else
            {
				integUser.Description = visCard.cardHolder + " - " + visCard.id;
			}

			// The Integriti name is the Visionline user id, whichever branch ran above.
			integUser.Name = visUser.id;

		}


		/// <summary>
		/// Permissions are merged by entity Id, so repeats from GetAllPermissionsForCard are added
		/// only once. Each serial number is converted with the configured card data format and
		/// compared with the user's cards byte for byte. A missing card reuses the Integriti card
		/// with the same data if one exists, otherwise a new card is built with hex-encoded data,
		/// the default template and the Visionline site.
		/// </summary>
		private static void UpdateUserCardAndPermissions(VisionlineConnectionDetails details, User integUser, VisionlineCard visCard, Dictionary<string, User> newIntegUsers, bool clearUserCards)
		{
			var permissions = GetAllPermissionsForCard(details, visCard);

			foreach (var perm in permissions)
			{
				if (!integUser.UserPermissions.Any(existing => existing.Entity?.Id == perm.Entity.Id))
					integUser.UserPermissions.Add(perm);
			}

			var cards = new List<Card>();

			foreach (var cardId in visCard.serialNumbers)
			{
				var cardBytes = StreamConversion.Convert(cardId, details.ServerData.CardDataFormat);

				cards.Add(new Card()
				{
					CardData = cardBytes
				});

				if (!integUser.Cards.Any(existing => existing.CardData.SequenceEqual(cardBytes)))
				{
					var card = details.DatabaseManager.GetCard(cardBytes);

					if (card == null)
					{
						card = new Card()
						{
							EncodedCardData = StreamConversion.ToHexString(cardBytes),
							CardTemplate = details.DatabaseManager.DefaultCardTemplate,
							CardNumber = cardId,
							Name = string.Format("Card={0}", cardId),
							Site = details.DatabaseManager.VisionlineSite
						};
					}

					integUser.Cards.Add(card);
				}
			}

			//we should only clear user cards is we successfully updated from Visionline extraction
			//otherwise we assume a bug occured we don't deal with
			if (clearUserCards && !newIntegUsers.ContainsKey(DatabaseManager.GetUserCacheId(visCard.cardHolder, visCard.id)))
			{
				// This runs only for the owner's first card in a call, since the caller adds the
				// owner to newIntegUsers afterwards. For example, with cards A then B, A trims the
				// user to A's cards and permissions, and B only adds its own, ending with A plus
				// B.
				integUser.Cards.RemoveAll(existing => !cards.Any(card => card.CardData.SequenceEqual(existing.CardData)));
				integUser.UserPermissions.RemoveAll(existing => !permissions.Any(permission => permission.Entity.Id == existing.Entity.Id));
			}
		}

		/// <summary>
		/// The returned list can repeat permissions, and ids with no matching Integriti entity are
		/// skipped. An operation's door ids are also tried as guest rooms, and its door group ids
		/// are mapped the same way.
		/// </summary>
		private static List<UserPermission> GetAllPermissionsForCard(VisionlineConnectionDetails details, VisionlineCard visCard)
		{
			List<UserPermission> permissions = new List<UserPermission>();

			if (visCard.doorOperations == null) return permissions;

			foreach (var operation in visCard.doorOperations)
			{
				foreach (var doorId in operation.doors)
				{
					var permission = GetUserPermission(details.DatabaseManager, doorId);
					if (permission != null)
						permissions.Add(permission);

					int room;
					// A numeric id in a guest operation is also treated as a guest room and
					// expanded to every common door serving that room. It is first tried as a plain door
					// or group id too.
					if (operation.IsGuestOperation && int.TryParse(doorId, out room))
					{
						List<VisionlineDoor> commonDoors;
						// Relies on the room map from LoadVisionlineDoors. For example, room 101
						// covered by a corridor door for rooms 100 to 110 also gains that corridor
						// door's permission, and a room with no common door adds nothing more.
						if(details.GuestDoorToCommonDoors.TryGetValue(room, out commonDoors))
						{
							foreach(var commonDoor in commonDoors)
							{
								var commonDoorPermission = GetUserPermission(details.DatabaseManager, commonDoor.id);

								if (commonDoorPermission != null)
									permissions.Add(commonDoorPermission);
							}
						}

					}
				}

				foreach (var group in operation.doorGroups)
				{
					var permission = GetUserPermission(details.DatabaseManager, group);

					if (permission != null)
						permissions.Add(permission);
				}
			}

			return permissions;
		}

		/// <summary>
		/// Returns null when no Integriti entity carries this Visionline id, whether it names a
		/// door or a door group.
		/// </summary>
		private static UserPermission GetUserPermission(DatabaseManager databaseManager, string doorOrGroupId)
		{
			var doorEntity = databaseManager.GetEntityWithVisionlineId<Entity>(doorOrGroupId);

			if (doorEntity != null)
			{
				return doorEntity.CreateUserPermission(null);
			}

			return null;
		}

		/// <summary>
		/// Reads cards door by door so that guest cards are found, updates the matching users, and
		/// deletes stale guests before returning the edits for the caller to save.
		/// </summary>
		private static List<User> UpdateUsersAndGuests(VisionlineConnectionDetails details, Dictionary<string, User> integritiUsersByVisId)
		{
			var log = details.IntegritiApi;
			var device = details.Device;

			log.WriteLogMessage(LogLevel.Debug, "Obtaining Visionline Card List for updating User/Guest Details for '" + device.Name + "'");
			log.SetIntegritiInterfaceStatusInfo(device, DeviceState.Online, "Loading Cards from Visionline Sql DB");

			var cards = new List<VisionlineCard>();
			bool allDoorsRead;

			foreach (var doorCard in GetAllCards(details, out allDoorsRead))
			{
				// Each door-listed card is fetched again by id, and null results are dropped. A
				// card listed by several doors is passed on once per door and merged by owner id
				// downstream.
				var card = VisionlineRequestManager.GetCard(details.WebService, doorCard.id);

				if (card != null)
					cards.Add(card);
			}

			log.WriteLogMessage(LogLevel.Debug, string.Format("Updating User/Guest Details for {0} cards '{1}'", cards.Count, device.Name));
			
			// Deletions below are made straight away, before the returned edits are saved by the
			// caller. None are made when a door's cards could not be read, as its guests would look gone.
			var usersToEdit = UpdateUsersFromCards(details, cards, integritiUsersByVisId, true);

			int deletions = 0;
			foreach (var user in integritiUsersByVisId.Values)
			{
				// Only guests left without a card in this pass qualify, as WasUserUpdated decides.
				// A single unreadable door blocks every deletion in the run.
				if (!allDoorsRead || WasUserUpdated(details, usersToEdit, user))
					continue;

				details.DatabaseManager.DeleteEntity(user);
				deletions += 1;
				log.WriteLogMessage(LogLevel.Debug, "User " + user.Name + " (" + user.Description + ") removed because no card was found in visionline");
			}

			if (deletions > 0)
				log.WriteLogMessage(LogLevel.Information, string.Format("{0} User/Guests Removed from Integriti", deletions), device, null, Transitions.UsersRemoved, Levels.Information, DateTimeOffset.Now);

			return usersToEdit;
		}
	}
}
