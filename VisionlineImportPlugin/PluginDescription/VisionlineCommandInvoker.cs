/*
 * Sends one serialized command to the lock web service on behalf of a device. InvokeCommand
 * deserializes the payload, moves from a non-plug-in device to its parent, builds a logger from
 * that device's settings and picks a request by the numeric command id. Each request runs through
 * EstablishConnectionAndPerform, which reuses a connection from the static persisted-connection
 * table when one exists, or else opens a short-lived one from the device attributes. Failed
 * requests surface as exceptions to the caller, and an unrecognised id throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using VisionlineImportPlugin;
using IR.Util;
using IR.Integration.Util;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using Stack = IR.Integration.Util.Stack;
using InterfaceTypes = IR.Integriti.Integration.Interface.InterfaceTypes;
using VisionlineCommon;

namespace VisionlineImportPlugin.PluginDescription {
	/// <summary>
	/// Holds no state of its own; reused connections come from the static table it reads.
	/// </summary>
	public static class VisionlineCommandInvoker {
		/// <summary>
		/// Sends one command to the lock web service, addressed through the plug-in device.
		/// </summary>
		public static bool InvokeCommand( InterfaceTypes.DeviceInfo deviceInfo, long commandId, string serializedCommandData )
		{
			// The trace entry is written before any deserialization, so it appears even when a
			// later step throws.
			string method = MethodBase.GetCurrentMethod().Name;  Stack.Add( "VisionlineCommandInvoker", method, Stack.LogType.Call );

			// Each case below casts this with as, so the payload must be the type that matches
			// commandId; otherwise CommandData is null and its first use throws.
			BaseCommand command = IntegrationSerializeHelper.DeserializeItem< BaseCommand >( serializedCommandData );

			// Other devices take the settings and connection of their parent, one level up;
			// the parent is expected to be the plug-in device.
			if( deviceInfo.DeviceType != InterfaceTypes.DeviceType.Plugin ) {
				// Only one step up is taken; from here on deviceInfo, its Attributes and its Id
				// are the parent's, so logging and the persisted-connection key both use the
				// parent.
				deviceInfo = deviceInfo.Parent;
			}

			VisionlineServerData vlServerData = IntegrationSerializeHelper.DeserializeItem< VisionlineServerData >( deviceInfo.Attributes );
			// vlServerData supplies only the log level here; EstablishConnectionAndPerform
			// deserializes the same Attributes again for the address and credentials.
			LoggingOracle logOracle = new LoggingOracle( VisionlineImportPluginDescription.IntegrationName, VisionlineImportPluginDescription.HostInterface, vlServerData.ConnectionDetails.LogLevel );

			// The cast does no range check, so a value with no matching case falls through to the
			// throw at the end.
			VisionlineCommand vlCmd = ( VisionlineCommand ) commandId;
			switch( vlCmd ) {
				//------------------------------------------------------------
				case VisionlineCommand.TemporaryAccessDoor: {
						VisionlineDoorCommandData CommandData = command as VisionlineDoorCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorId }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							VisionlineRequestManager.SendDoorOpenCommand( webService, CommandData.DoorId, CommandData.Timeout );
						} );
						// true is returned only after the action completes; a failed request
						// propagates as an exception, so this method never returns false.
						return true;
					}


				case VisionlineCommand.EmergencyOpen: {
						VisionlineEmergencyOpenCommandData CommandData = command as VisionlineEmergencyOpenCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorId }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							VisionlineRequestManager.SendEmergencyOpenCommand( webService, CommandData.DoorId, CommandData.Enable, CommandData.Timeout );
						} );
						return true;
					}


				case VisionlineCommand.LockDoor: {
						VisionlineDoorCommandData CommandData = command as VisionlineDoorCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorId }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							VisionlineRequestManager.SendCheckOutCommand( webService, CommandData.DoorId, CommandData.Timeout );
						} );
						return true;
					}


				case VisionlineCommand.OpenStand:{
						VisionlineStandOpenCommandData CommandData = command as VisionlineStandOpenCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", $"Sending { vlCmd.ToString( ) } command to { CommandData.DoorId }" );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							VisionlineRequestManager.SendStandOpenCommand( webService, CommandData.DoorId, CommandData.OpenTime, CommandData.Timeout );
						} );
						return true;
					}


				case VisionlineCommand.Log: {
						VisionlineUserCommandData CommandData = command as VisionlineUserCommandData;
						logOracle.LogInfo( deviceInfo, IRLogSource.IR_Comms, "-->>" + vlCmd.ToString() + "(" + commandId + ")", "Sending " + vlCmd.ToString() + " command: " + CommandData.UserId );

						EstablishConnectionAndPerform( logOracle, deviceInfo, ( VisionlineWebService webService ) => {
							// The Log id is mapped to a CancelUser request for the user id, not to
							// a door request.
							VisionlineRequestManager.CancelUser( webService, CommandData.UserId );
						} );
						return true;
					}
			}

			// The message carries the raw numeric id, since it may match no enum member.
			throw new Exception( string.Format( "Unknown command: {0}", commandId ) );
		}

		/// <summary>
		/// Runs the action on the device's persisted web-service connection when one exists,
		/// otherwise on a new connection opened from the device settings.
		/// </summary>
		static void EstablishConnectionAndPerform( LoggingOracle logger, InterfaceTypes.DeviceInfo deviceInfo, Action< VisionlineWebService > action ) {
			VisionlinePersistedConnection.VisionlineConnectionDetails activeConnection;
			// The lookup is keyed by the device id, so all doors under one device share its
			// persisted connection. A missing entry leaves activeConnection null and falls through
			// to a new connection.
			VisionlinePersistedConnection.s_activePersistedConnections.TryGetValue( deviceInfo.Id, out activeConnection );

			if( activeConnection != null ) {
				// An entry whose WebService is null is handled like a missing entry, and a new
				// connection is opened.
				if( activeConnection.WebService != null ) {
					logger.LogInfo( deviceInfo );
					// The shared connection is not disposed here because the persisted table keeps
					// it; if the action throws, LogComplete is skipped.
					action( activeConnection.WebService );
					logger.LogComplete( deviceInfo );
					return;
				}
			}

			VisionlineServerData vlServerData = IntegrationSerializeHelper.DeserializeItem< VisionlineServerData >( deviceInfo.Attributes );
			// Address, port and credentials come from the resolved device's Attributes, the same
			// data that set the log level in InvokeCommand.
			VisionlineWebService vlConnection = new VisionlineWebService( vlServerData.ConnectionDetails.Address, vlServerData.ConnectionDetails.Port, vlServerData.ConnectionDetails.Username, vlServerData.ConnectionDetails.Password, logger );
			logger.LogInfo( deviceInfo );
			// If the action throws, LogComplete and LogProcessingFinished are both skipped, but
			// the connection is still disposed and the exception reaches the caller of
			// InvokeCommand.
			try {
				action( vlConnection );
				logger.LogComplete( deviceInfo );
			} finally {
				// This short-lived connection is disposed once the action returns or throws.
				// LogProcessingFinished is written only on this path.
				vlConnection.Dispose();
			}
			logger.LogProcessingFinished( deviceInfo );
		}
	}
}
