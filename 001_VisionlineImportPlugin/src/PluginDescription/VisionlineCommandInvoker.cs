using System;
using System.Collections.Generic;
using System.Reflection;
using VisionlineImportPlugin;
using IXLAVO.Util;
using IXLAVO.Integration.Util;
using IXLAVO.Integriti.Integration.Interface;
using IXLAVO.Integriti.Integration.Interface.InterfaceTypes;
using Stack = IXLAVO.Integration.Util.Stack;
using VisionlineCommon;

namespace VisionlineImportPlugin.PluginDescription {
	public static class VisionlineCommandInvoker {
		/// <summary>
		/// Sends one command to the lock web service, addressed through the device's gateway.
		/// </summary>
		public static bool InvokeCommand( InterfaceTypes.DeviceInfo deviceInfo, long commandId, string serializedCommandData )
		{
			string method = MethodBase.GetCurrentMethod().Name;  Stack.Add( "VisionlineCommandInvoker", method, Stack.LogType.Call );

			BaseCommand command = IntegrationSerializeHelper.DeserializeItem< BaseCommand >( serializedCommandData );

			// Non-gateway devices take the settings and connection of their parent, one level up;
			// the parent is expected to be the gateway.
			if( deviceInfo.DeviceType != InterfaceTypes.DeviceType.Gateway ) {
				deviceInfo = deviceInfo.Parent;
			}

			VisionlineServerData vlServerData = IntegrationSerializeHelper.DeserializeItem< VisionlineServerData >( deviceInfo.SerializedSettingsData );
			LoggingOracle logOracle = Logger.GetLoggingOracle( PluginMain.PluginID, Guid.Parse( vlServerData.DeviceEntryInfo.UID ) );

			// Any id outside the handled cases falls through the switch to the exception below.
			VisionlineCommand vlCmd = ( VisionlineCommand ) commandId;
			switch( vlCmd ) {
				//------------------------------------------------------------
				case VisionlineCommand.TemporaryAccessDoor: {
						// The deserialized payload must be the type this command expects, because
						// the "as" cast yields null on a mismatch.
						VisionlineDoorCommandData CommandData = command as VisionlineDoorCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorRef }:{ CommandData.CardRef }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							webService.DoorTemporaryAccess( CommandData.DoorRef, CommandData.CardRef );
						} );
						// True means the service call returned. Exceptions from it propagate
						// instead of returning false.
						return true;
					}


				case VisionlineCommand.EmergencyOpen: {
						VisionlineEmergencyOpenCommandData CommandData = command as VisionlineEmergencyOpenCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.SecurityCenterRef }:{ CommandData.SecurityStationRef }:{ CommandData.CardRef }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							webService.EmeregencyOpen( CommandData.SecurityCenterRef, CommandData.SecurityStationRef, CommandData.CardRef );
						} );
						return true;
					}


				case VisionlineCommand.LockDoor: {
						VisionlineDoorCommandData CommandData = command as VisionlineDoorCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorRef }:{ CommandData.CardRef }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							webService.LockDoor( CommandData.DoorRef, CommandData.CardRef );
						} );
						return true;
					}


				case VisionlineCommand.OpenStand:{
						VisionlineStandOpenCommandData CommandData = command as VisionlineStandOpenCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.SecurityCenterRef }:{ CommandData.StandRef }:{ CommandData.CardRef }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							webService.OpenStand( CommandData.SecurityCenterRef, CommandData.StandRef, CommandData.CardRef );
						} );
						return true;
					}


				case VisionlineCommand.Log: {
						VisionlineUserCommandData CommandData = command as VisionlineUserCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", "Sending " + vlCmd.ToString() + " command: " + CommandData.Description );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							webService.Log( CommandData.Description );
						} );
						return true;
					}
			}

			throw new Exception( string.Format( "Unknown command: {0}", commandId ) );
		}

		/// <summary>
		/// Runs the action on the gateway's persisted web-service connection when one exists,
		/// otherwise on a new connection opened from the gateway settings.
		/// </summary>
		static void EstablishConnectionAndPerform( LoggingOracle logger, InterfaceTypes.DeviceInfo deviceInfo, Action< VisionlineWebService > action ) {
			VisionlinePersistedConnection.VisionlineConnectionDetails activeConnection;
			// The lookup is keyed by the gateway UID, so all doors under one gateway share its
			// persisted connection. A missing entry leaves activeConnection null and falls through
			// to a new connection.
			VisionlinePersistedConnection.s_activePersistedConnections.TryGetValue( deviceInfo.UID, out activeConnection );

			if( activeConnection != null ) {
				if( activeConnection.VisionlineWebService != null ) {
					logger.LogInfo( deviceInfo );
					// The persisted connection stays open here and is not disposed, because the
					// persisted-connection table keeps it.
					action( activeConnection.VisionlineWebService );
					logger.LogComplete( deviceInfo );
					return;
				}
			}

			VisionlineServerData vlServerData = IntegrationSerializeHelper.DeserializeItem< VisionlineServerData >( deviceInfo.SerializedSettingsData );
			VisionlineWebService vlConnection = new VisionlineWebService( vlServerData.DeviceEntryInfo.Address, vlServerData.DeviceEntryInfo.IpPort, vlServerData.DeviceEntryInfo.username, vlServerData.DeviceEntryInfo.password, logger );
			logger.LogInfo( deviceInfo );
			action( vlConnection );
			logger.LogComplete( deviceInfo );
			// This short-lived connection is disposed only after the action returns.
			// LogProcessingFinished is written only on this path.
			vlConnection.Dispose();
			logger.LogProcessingFinished( deviceInfo );
		}
	}
}
