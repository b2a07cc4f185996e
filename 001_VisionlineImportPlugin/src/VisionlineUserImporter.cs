using App;
using IXLAVO.Integration.Util;
using IXLAVO.Integriti.DbObjects;
using IXLAVO.Integriti.DbObjects.CustomFieldDescriptors;
using IXLAVO.Integriti.Integration.Interface;
using IXLAVO.Integriti.Integration.Interface.InterfaceTypes;
using IXLAVO.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VisionlineCommon;
using VisionlineImportPlugin.PluginDescription.VisionlinePersistedConnection;

namespace VisionlineImportPlugin
{
	public static class VisionlineUserImporter
	{
		private static IHostInterface _hostInterface {
			get { return VisionlinePluginRunner.HostInterface; }
		}

		private static string _pluginDescriptionName {
			get { return VisionlinePluginRunner.PluginDescriptionName; }
		}

		public static void InitialImportUsers(VisionlineConnectionDetails details)
		{
			var log = details.Log;
			var integritiUsers = details.Integriti;
			var userCounts = details.UserCounts;

			log.SetIntegritiInterfaceStatusInfo(integritiUsers, DeviceState.Online, "Creating cache of Integriti Users");

			LoadVisionlineDoors(details);

			var integritiUsersByVisId = details.DatabaseManager.GetIntegritiUserCache();
			List<User> usersToEdit = new List<User>();

			// The update pass runs before the create pass. Both work from the same cache, and
			// their results are saved together below.
			if (userCounts.UpdateUsers) usersToEdit.AddRange(UpdateUsersAndGuests(details, integritiUsersByVisId));
			if (userCounts.CreateUsers) usersToEdit.AddRange(AddUsersToIntegriti(details, integritiUsersByVisId));

			log.SetIntegritiInterfaceStatusInfo(integritiUsers, DeviceState.Online, "Performing Edits...");
			int editsMade = 0;
			// Each edit has its own try, so one failed save does not stop the rest. Only
			// successful saves are counted.
			foreach (var user in usersToEdit)
			{
				try
				{
					details.DatabaseManager.EditEntity(user, userCounts.EditReason);
					editsMade += 1;
				}
				catch (Exception ex)
				{
					log.LogError("Failed to Edit '" + user.Name + "'", ex);
				}
			}

			if (editsMade > 0)
				log.LogState(Util.EvalState.Info, string.Format("{0} User/Guests Imported from Visionline to Integriti '{1}'", editsMade, details.Host.Name), details.Host, null, Transitions.UsersImported, Levels.Information, DateTimeOffset.Now);
		}


		public static void LoadVisionlineDoors(VisionlineConnectionDetails details)
        {
			// The door cache is reused for 30 minutes only when it holds doors. An empty cache
			// always reloads.
			if (details.Door.Count != 0)
            {
				//let's assume that cache is valid if we have them, for 30 minutes
				if (details.TimeDoorCacheLoaded.AddMinutes(30) > DateTimeOffset.Now) return;
            }

			// The load time is stamped before the reload starts.
			details.TimeDoorCacheLoaded = DateTimeOffset.Now;

			details.Door.Clear();
			details.DoorsByControllerId.Clear();

			foreach (var doorObj in details.Visionline.GetDoorList(""))
			{
				var door = details.Visionline.GetDoor(doorObj.DoorId);

				details.Door.Add(door);
				
				if (door.FromControllerId != 0 || door.ToControllerId != 0)
				{
					//note there could be a door that provided LLI on multiple controllers
					for (int llI = door.FromControllerId; llI <= door.ToControllerId; llI++)
					{
						if (!details.DoorsByControllerId.ContainsKey(llI))
							details.DoorsByControllerId[llI] = new List<VisionlineDoor>();

						details.DoorsByControllerId[llI].Add(door);
					}
				}
			}
		}

		private static List<User> AddUsersToIntegriti(VisionlineConnectionDetails details, Dictionary<string, User> integritiUsersByVisId)
		{
			var log = details.Log;
			var integritiUsers = details.Integriti;
			var userCounts = details.UserCounts;

			log.LogState(Util.EvalState.Verbose, "Obtaining Visionline Card List for creating Integriti Users '" + details.Host.Name + "'");
			log.SetIntegritiInterfaceStatusInfo(integritiUsers, DeviceState.Online, "Loading Cards and Users");

			List<VisionlineCard> visionlineCards = new List<VisionlineCard>();

			foreach (var entry in integritiUsersByVisId)
			{
				try
				{
					// Guests are skipped here. Their cards are found by the door scan in
					// UpdateUsersAndGuests.
					if (DatabaseManager.IsGuest(entry.Value))
						continue;

					var cards = details.Visionline.GetUserCards(entry.Key);

					// A non-guest with no cards loses its group, permissions and cards. It is
					// saved at once and left out of the returned list.
					if (userCounts.RemoveUsersWithoutCards && (cards == null || cards.Count == 0))
					{
						entry.Value.PermissionGroup = null;
						entry.Value.UserPermissions.Clear();
						entry.Value.Cards.Clear();
						details.DatabaseManager.EditEntity(entry.Value, userCounts.EditReason);
						continue;
					}

					visionlineCards.AddRange(cards);
				}
				catch (Exception ex)
				{
					log.LogError(string.Format("Failed to load Visionline cards for user '{0}' ({1})", entry.Value, entry.Key), ex);
				}
			}

			return UpdateUsersFromCards(details, visionlineCards, integritiUsersByVisId, true);
		}

		private static List<VisionlineCard> GetAllCards(VisionlineConnectionDetails details)
		{
			List<VisionlineCard> visionlineCards = new List<VisionlineCard>();

			//According to VLODBC.pdf from Visionline
			//When finding cards Guest Cards may be returned that do not have a unique Owner. 
			//The query will limit Unknown Cards to 1000 because all guest cards share the same Owner Name. 
			//To workaround this use the Doors or Operators tables to list cards instead.
			//Calling GetCards(); is easiest going way, but this will return Unknown Guests.  
			//However, if we get from every door we'll find all guest cards in use

			var enabledDoors = details.Door.Where(door => door.Enabled);
			// Cards are listed per enabled door, so a card that opens several doors appears
			// several times. UpdateUsersFromCards merges these by owner.
			foreach (var door in enabledDoors)
			{
				try
				{
					var cards = details.Visionline.GetCards(door.DoorId);

					if (cards != null)
					{
						visionlineCards.AddRange(cards);
					}
				}
				catch (Exception)//we'll ocassionaly get an error from visionline when calling GetCards on doors don't ask me why
				{
				}
			}

			return visionlineCards;
		}

		/// <summary>
		/// This returns false, meaning the user gets deleted, only when deletion is allowed, the
		/// user has a Visionline id, the user was not among the updated users, and the user is a
		/// guest. Non-guests are never deleted here.
		/// </summary>
		private static bool WasUserUpdated(VisionlineConnectionDetails details, List<User> updatedUsers, User user)
		{
			string visionlineId = DatabaseManager.GetVisionlineId(user);

			if (details.UserCounts.GuestDeleteOption != GuestDeleteOptions.NeverDelete)
			{
				if (!string.IsNullOrWhiteSpace(visionlineId))
				{
					if (!updatedUsers.Any(updated => updated.Id == user.Id))
						return !DatabaseManager.IsGuest(user);
				}
			}

			return true;
		}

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
						details.Log.LogState(Util.EvalState.Debug, $"Skipping Card '{cardObj.CardId}' Owner '{ (cardObj.Cards == null ? "" : string.Join(", ", cardObj.Cards))}' Active From: '{cardObj.ActiveFrom}' Active To: '{cardObj.ActiveTo}' Blocked: '{cardObj.Blocked}'");
						continue;
					}


					string ownerHash = DatabaseManager.GetUserCacheId(cardObj.CardOwnerDatabaseKey, cardObj.CardId);

					User intUser;
					// A user already built earlier in this run is reused, so every card of one
					// owner collects on a single user.
					if (!personEditsByExternalPersonId.TryGetValue(ownerHash, out intUser))
					{
						if (!existingIntegUsers.TryGetValue(ownerHash, out intUser))
						{
							intUser = new User();
							intUser.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME, ownerHash, FieldType.Text);
							intUser.PersonExtended.SetValue(DatabaseManager.VISIONLINE_ISGUEST_CUSTOM_FIELD_NAME, cardObj.IsGuest, FieldType.Text);
						}
					}

					// Each card overwrites the dates, so the owner ends up with the dates of the
					// last card processed.
					intUser.DateStart = new DateTimeOffset?(DateConversion.GetApplicationDate(cardObj.ActiveFrom));
					intUser.DateEnd = new DateTimeOffset?(DateConversion.GetApplicationDate(cardObj.ActiveTo));
					intUser.Site = details.DatabaseManager.VisionlineSite;

					VisionlineUser visUser;
					// Owners and user groups are fetched once per run and then read from these
					// dictionaries.
					if (!visUsers.TryGetValue(cardObj.CardOwnerDatabaseKey, out visUser))
					{
						visUsers[cardObj.CardOwnerDatabaseKey] = visUser = details.Visionline.GetUser(cardObj.CardOwnerDatabaseKey);
					}

					VisionlineUserGroup visUserGroup;
					if (!visUserGroups.TryGetValue(visUser.UserGroupId, out visUserGroup))
					{
						visUserGroups[visUser.UserGroupId] = visUserGroup = details.Visionline.GetUserGroup(visUser.UserGroupId);
					}

					//Edit the Integriti user
					UpdateIntegritiUserDetails(details, intUser, visUser, cardObj);

					//Update cards first
					//set permissions on user
					UpdateUserCardAndPermissions(details, intUser, cardObj, personEditsByExternalPersonId, clearUserCards);

					// This must follow UpdateUserCardAndPermissions. That method clears stale
					// cards and permissions only while the owner is not yet in this dictionary, so
					// only the owner's first card clears and later cards only add.
					personEditsByExternalPersonId[ownerHash] = intUser;
				}
				catch (Exception ex)
				{
					details.Log.LogError("Failed to update user" + cardObj?.CardId, ex);
				}
			}

			return personEditsByExternalPersonId.Values.ToList();
		}

		/// <summary>
		/// A card with no owner key is always skipped. A guest card is also skipped when it has no
		/// numbers, is blocked, or has expired. Blocked or expired non-guest cards are still
		/// imported.
		/// </summary>
		private static bool CardIsNotValid(VisionlineCard card)
		{
			return
				string.IsNullOrWhiteSpace(card.CardOwnerDatabaseKey) ||
				((card.Cards == null || !card.Cards.Any() || card.Blocked || DateTime.Now > DateConversion.GetApplicationDate(card.ActiveTo)) && card.IsGuest);
		}

		public static void UpdateIntegritiUserDetails(VisionlineConnectionDetails details, User integUser, VisionlineUser visUser, VisionlineCard visCard)
		{
			integUser.PermissionGroup = details.DatabaseManager.GetEntityWithVisionlineId<PermissionGroup>(visUser.UserGroupId);

			if (!String.IsNullOrEmpty(visCard.CardOwnerDatabaseKey))
			{
				integUser.FirstName = visUser.FirstName;
				integUser.SecondName = visUser.LastName;
			}
            else
            {
				integUser.Description = visCard.CardOwnerDatabaseKey + " - " + visCard.CardId;
			}

			integUser.Name = visUser.Name;

		}


		private static void UpdateUserCardAndPermissions(VisionlineConnectionDetails details, User integUser, VisionlineCard visCard, Dictionary<string, User> newIntegUsers, bool clearUserCards)
		{
			var permissions = GetAllPermissionsForCard(details, visCard);

			foreach (var perm in permissions)
			{
				// Permissions are de-duplicated by entity Id.
				if (!integUser.UserPermissions.Any(existing => existing.Entity?.Id == perm.Entity.Id))
					integUser.UserPermissions.Add(perm);
			}

			var cards = new List<Card>();

			foreach (var cardId in visCard.Cards)
			{
				var cardBytes = StreamConversion.Convert(cardId, details.UserCounts.CardDataFormat);

				cards.Add(new Card()
				{
					CardData = cardBytes
				});

				// Cards are matched by raw bytes. An existing database card with the same data is
				// reused before a new one is created.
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
			if (clearUserCards && !newIntegUsers.ContainsKey(DatabaseManager.GetUserCacheId(visCard.CardOwnerDatabaseKey, visCard.CardId)))
			{
				// Cards and permissions are kept only if this Visionline card still carries them.
				integUser.Cards.RemoveAll(existing => !cards.Any(card => card.CardData.SequenceEqual(existing.CardData)));
				var removed = integUser.UserPermissions.RemoveAll(existing => !permissions.Any(permission => permission.Entity.Id == existing.Entity.Id));
			}
		}

		private static List<UserPermission> GetAllPermissionsForCard(VisionlineConnectionDetails details, VisionlineCard visCard)
		{
			List<UserPermission> permissions = new List<UserPermission>();

			// With no operations the list is empty. On a clearing pass this removes all of the
			// user's permissions.
			if (visCard.Operations == null) return permissions;

			foreach (var operation in visCard.Operations)
			{
				foreach (var doorIds in operation.Doors)
				{
					var permission = GetUserPermission(details.DatabaseManager, doorIds);
					if (permission != null)
						permissions.Add(permission);

					int doorId;
					// A numeric id with SearchId set is also treated as a controller id and
					// expanded to every door on that controller. It is first tried as a plain door
					// or group id too.
					if (operation.SearchId && int.TryParse(doorIds, out doorId))
					{
						List<VisionlineDoor> doorsFromLli;
						if(details.DoorsByControllerId.TryGetValue(doorId, out doorsFromLli))
						{
							foreach(var doorFromLli in doorsFromLli)
							{
								var permission2 = GetUserPermission(details.DatabaseManager, doorFromLli.DoorId);

								if (permission2 != null)
									permissions.Add(permission2);
							}
						}

					}
				}

				foreach (var group in operation.Groups)
				{
					var permission = GetUserPermission(details.DatabaseManager, group);

					if (permission != null)
						permissions.Add(permission);
				}
			}

			return permissions;
		}

		private static UserPermission GetUserPermission(DatabaseManager databaseManager, string doorOrGroupId)
		{
			var doorEntity = databaseManager.GetEntityWithVisionlineId<Entity>(doorOrGroupId);

			if (doorEntity != null)
			{
				return doorEntity.CreateUserPermission(null);
			}

			return null;
		}

		private static List<User> UpdateUsersAndGuests(VisionlineConnectionDetails details, Dictionary<string, User> integritiUsersByVisId)
		{
			var log = details.Log;
			var integritiUsers = details.Integriti;

			log.LogState(Util.EvalState.Verbose, "Obtaining Visionline Card List for updating User/Guest Details for '" + details.Host.Name + "'");
			log.SetIntegritiInterfaceStatusInfo(integritiUsers, DeviceState.Online, "Loading Cards from Visionline Sql DB");

			var cards = new List<VisionlineCard>();

			// The door scan returns card stubs, so each card is fetched again by its id for full
			// details.
			foreach (var doorCard in GetAllCards(details))
			{
				var card = details.Visionline.GetCard(doorCard.CardId);

				if (card != null)
					cards.Add(card);
			}

			log.LogState(Util.EvalState.Verbose, string.Format("Updating User/Guest Details for {0} cards '{1}'", cards.Count, details.Host.Name));
			
			// Deletions below are made straight away, before the returned edits are saved by the
			// caller.
			var usersToEdit = UpdateUsersFromCards(details, cards, integritiUsersByVisId, true);

			int deletions = 0;
			foreach (var user in integritiUsersByVisId.Values)
			{
				if (WasUserUpdated(details, usersToEdit, user))
					continue;

				details.DatabaseManager.DeleteEntity(user);
				deletions += 1;
				log.LogState(Util.EvalState.Verbose, "User " + user.Name + " (" + user.Description + ") removed because no card was found in visionline");
			}

			if (deletions > 0)
				log.LogState(Util.EvalState.Info, string.Format("{0} User/Guests Removed from Integriti", deletions), details.Host, null, Transitions.UsersRemoved, Levels.Information, DateTimeOffset.Now);

			return usersToEdit;
		}
	}
}
