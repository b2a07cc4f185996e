namespace VisionlineImportPlugin.PluginDescription
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Linq;
    using System.Reflection;

    using DevExpress.XtraEditors.Repository;

    using IR.Integration.Util;
    using IR.Integriti.Integration.Interface;
    using IR.Integriti.Integration.Interface.InterfaceTypes;

    using VisionlineCommon;

    /// <summary>
    /// Generic Integriti Visionline importer plugin.
    /// </summary>
    public partial class VisionlineImportPluginDescription : IPluginDescription, ISpecifyTargetProcessorType, IUseDefaultConfigurationEditor, IIntegritiPluginDescription, IPersistedConnection, ICommandProvider, IRefreshDevice
    {
        /// <summary>
        /// The required backend version in the form of the backend release version + the patch number 
        /// </summary>
        public const Int32 REQUIRED_VERSION_NUMBER = 19;

        /// <summary>
        /// The feature number.
        /// </summary>
        public const Int32 FEATURE_NUMBER = 39;

        /// <summary>
        /// The host interface instance.
        /// </summary>
        private static IHostInterface hostInterface = null;

        /// <summary>
        /// Gets or sets the HostInterface.
        /// </summary>
        public static IHostInterface HostInterface
        {
            get
            {
                return hostInterface;
            }

            private set
            {
                hostInterface = value;
            }
        }

        /// <summary>
        /// Gets the plugin ID.
        /// </summary>
        public Guid PluginId => new Guid("{668B7A32-13A3-4872-81F4-9B358D0FF1C2}");

        /// <summary>
        /// Gets the plugin name.
        /// </summary>
        public static string IntegrationName => "Visionline";

        /// <summary>
        /// Gets the description of this plugin.
        /// </summary>
        public string PluginName => IntegrationName + " - " + System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// The initialize.
        /// </summary>
        /// <param name="hostInterface">
        /// The host interface.
        /// </param>
        public void Initialize(IHostInterface hostInterface)
        {
            // Set before the version check because that check, Unload and the other static callers
            // read it through HostInterface; being static, the last Initialize call applies to
            // every instance.
            VisionlineImportPluginDescription.hostInterface = hostInterface;

            // Verify the version number of the Integriti host
            VisionlineImportPluginDescription.VerifyIntegritiVersionSupported(VisionlineImportPluginDescription.HostInterface, REQUIRED_VERSION_NUMBER, true);

            // Unload unsubscribes with this same instance's StoreCallback; delegates compare equal
            // only for the same target and method, so both calls must stay on one instance.
            hostInterface.GetStore(IntegrationName).SubscribeForChanges(this.StoreCallback);
        }

        /// <summary>
        /// The unload.
        /// </summary>
        public void Unload()
        {
            // Requires Initialize to have run first, since HostInterface is only assigned there.
            HostInterface.GetStore(IntegrationName).UnSubscribeForChanges(this.StoreCallback);
        }

        /// <summary>
        /// The retrieve new device type method.
        /// </summary>
        /// <returns>
        /// The <see cref="DeviceType"/>.
        /// </returns>
        public DeviceType RetrieveNewDeviceType()
        {
            return DeviceType.Plugin;
        }

        /// <summary>
        /// The retrieve editor type method.
        /// </summary>
        /// <param name="context">
        /// The context.
        /// </param>
        /// <returns>
        /// The <see cref="Type"/>.
        /// </returns>
        public Type RetrieveEditorType(DeviceInfo context)
        {
            return null;
        }

        /// <summary>
        /// The SerializePluginObject method.
        /// </summary>
        /// <param name="data">
        /// The data.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        public string SerializePluginObject(object data)
        {
            // Only these two types are serialized; anything else, including null, yields null.
            if (data is BaseCommand)
            {
                return IntegrationSerializeHelper.SerializeItem((BaseCommand)data);
            }

            if (data is VisionlineCardDataTransformations)
            {
                return IntegrationSerializeHelper.SerializeItem((VisionlineCardDataTransformations)data);
            }

            return null;
        }

        /// <summary>
        /// The CreateDeviceConnection method.
        /// </summary>
        /// <param name="cameraInfo">
        /// The camera info.
        /// </param>
        /// <returns>
        /// The <see cref="IDeviceConnection"/>.
        /// </returns>
        public IDeviceConnection CreateDeviceConnection(DeviceInfo cameraInfo)
        {
            return null;
        }

        /// <summary>
        /// The RetrieveDeviceConnectionType method.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <returns>
        /// The <see cref="Type"/>.
        /// </returns>
        public Type RetrieveDeviceConnectionType(DeviceInfo deviceInfo)
        {
            return null;
        }

        /// <summary>
        /// The GetTargetProcessorType method.
        /// </summary>
        /// <returns>
        /// The <see cref="ProcessorType"/>.
        /// </returns>
        public ProcessorType GetTargetProcessorType()
        {
            // We want this routed to a video processor for low latency event->trigger
            return ProcessorType.Video;
        }

        /// <summary>
        /// Retrieve the attributes to feed to the default editor.
        /// </summary>
        /// <param name="context">is the context.</param>
        /// <returns> It returns the connection details to edit.</returns>
        public object RetrieveAttributesForDefaultEditor(DeviceInfo context)
        {
            // Only plugin devices have Visionline attributes to edit.
            if (context.DeviceType != DeviceType.Plugin)
            {
                return null;
            }

            // When deserialization yields null, the defaults are edited instead.
            var serverData = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(context.Attributes) ?? VisionlineServerData.GetDefault();

            // The choices merge the device's alarm types with the defaults. Distinct uses the
            // alarm type's own equality, and ToDictionary throws ArgumentException if two
            // remaining entries share an Id.
            AssignExtraEditor(serverData.ConnectionDetails, "DeviceAlarmTypes", serverData.DeviceAlarmTypes.Concat(VisionlineAlarmType.DefaultAlarmTypes).Distinct().ToDictionary(_ => (object)_.id, _ => _.name));
            // Only the connection details reach the editor; SerializeDeviceAttributes merges them
            // back into the full server data.
            return serverData.ConnectionDetails;
        }

        /// <summary>
        /// Serialize the configuration container a string which returned from the RetrieveAttributesForDefaultEditor method.
        /// </summary>
        /// <param name="context">is the context.</param>
        /// <param name="attributes">are the attributes.</param>
        /// <returns> It returns the string containing the serialized attribute.</returns>
        public string SerializeDeviceAttributes(DeviceInfo context, object attributes)
        {
            // Rejecting other types here guarantees the as-cast below is non-null.
            if (context.DeviceType != DeviceType.Plugin || !(attributes is ServerConnectionDetails))
            {
                return null;
            }

            // Re-reading the stored attributes keeps the alarm and door lists the editor never
            // sees; UpdateWith then applies the edited connection details.
            var serverData = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(context.Attributes) ?? VisionlineServerData.GetDefault();

            serverData.UpdateWith(attributes as ServerConnectionDetails);
            return IntegrationSerializeHelper.SerializeItem(serverData);
        }

        /// <summary>
        /// Retrieve custom editor for variable. For the default editor, to retrieve custom repository item editor for specified
        /// variable of device attributes
        /// </summary>
        /// <param name="context"> is the device info.</param>
        /// <param name="fieldName">is the field name.</param>
        /// <returns>It returns the custom repository item editor for the field.</returns>
        public object RetrieveCustomRepositoryEditorForField(DeviceInfo context, string fieldName)
        {
            if (context.DeviceType != DeviceType.Plugin)
            {
                return null;
            }

            var serverData = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(context.Attributes) ?? VisionlineServerData.GetDefault();

            // string.Equals is ordinal and case-sensitive, so the field name must match exactly; a
            // null fieldName throws here.
            if (fieldName.Equals("DeviceAlarmTypes"))
            {
                var items = new RepositoryItemCheckedComboBoxEdit();
                // Same merged list as the default editor, sorted by display text and keyed by Id,
                // so checked values line up with the dictionary keys built in
                // RetrieveAttributesForDefaultEditor.
                foreach (var alarmType in serverData.DeviceAlarmTypes.Concat(VisionlineAlarmType.DefaultAlarmTypes).Distinct().OrderBy(_ => _.name))
                {
                    items.Items.Add(alarmType.id, alarmType.name);
                }

                return items;
            }

            return null;
        }

        /// <summary>
        /// The refresh device method.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        public void RefreshDevice(DeviceInfo deviceInfo)
        {
            VisionlineRefreshDevice.RefreshDevice(deviceInfo);
        }

        /// <summary>
        /// This field signifies the key of the integration if one exists.
        /// </summary>
        /// <returns>A uniquely identifying constant string that is the integrations name.</returns>
        public string RetrieveIntegrationKey()
        {
            return IntegrationName;
        }

        /// <summary>
        /// The AssignDeviceIntegritiAPI method.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <param name="integritiAPI">
        /// The Integriti API.
        /// </param>
        public void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI)
        {
            VisionlinePersistedConnection.AssignDeviceIntegritiAPI(device, integritiAPI);
        }

        /// <summary>
        /// Start the persisted connection.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        public void BeginPersistedConnection(DeviceInfo device)
        {
            // Non-plugin devices start nothing.
            if (device.DeviceType != DeviceType.Plugin)
            {
                return;
            }

            VerifyIntegritiVersionSupported(HostInterface, REQUIRED_VERSION_NUMBER, false);

            HostInterface.GetLicense(device, FEATURE_NUMBER, IntegrationName);

            // Start runs only after both the version check and the license request have returned.
            VisionlinePersistedConnection.BeginPersistedConnection(device);
        }

        /// <summary>
        /// Stop the persisted connection.
        /// </summary>
        /// <param name="deviceId">
        /// The device ID.
        /// </param>
        public void StopPersistedConnection(Guid deviceId)
        {
            // No device-type check here; Stop receives every id it is given.
            VisionlinePersistedConnection.StopPersistedConnection(deviceId);
        }

        /// <summary>
        /// Retrieve the command editor type.
        /// </summary>
        /// <param name="commandId">
        /// The command ID.
        /// </param>
        /// <returns>
        /// The <see cref="Type"/>.
        /// </returns>
        public Type RetrieveCommandEditorType(Int64 commandId)
        {
            // One editor type serves every command id.
            return typeof(ctlEditCommand);
        }

        /// <summary>
        /// Get a list of commands available for a device.
        /// </summary>
        /// <param name="device">
        /// The device.
        /// </param>
        /// <returns>
        /// The <see cref="List"/>.
        /// </returns>
        public List<PluginCommand> GetCommands(DeviceInfo device)
        {
            if (device.DeviceType != DeviceType.Plugin)
            {
                return null;
            }

            List<PluginCommand> commands = new List<PluginCommand>();

            // These ids are what GetCommand and InvokeCommand receive back.
            commands.Add(new PluginCommand() { CommandId = (long)VisionlineCommand.TemporaryAccessDoor, CommandName = nameof(VisionlineCommand.TemporaryAccessDoor) });

            commands.Add(new PluginCommand() { CommandId = (long)VisionlineCommand.EmergencyOpen, CommandName = nameof(VisionlineCommand.EmergencyOpen) });

            commands.Add(new PluginCommand() { CommandId = (long)VisionlineCommand.LockDoor, CommandName = nameof(VisionlineCommand.LockDoor) });

            commands.Add(new PluginCommand() { CommandId = (long)VisionlineCommand.OpenStand, CommandName = nameof(VisionlineCommand.OpenStand) });

            commands.Add(new PluginCommand() { CommandId = (long)VisionlineCommand.Log, CommandName = nameof(VisionlineCommand.Log) });

            return commands;
        }

        /// <summary>
        /// Get the command data.
        /// </summary>
        /// <param name="commandId">
        /// The command ID.
        /// </param>
        /// <param name="serializedCommandData">
        /// The serialized command data.
        /// </param>
        /// <returns>
        /// The 
        /// <see cref="object"/>.
        /// </returns>
        public object GetCommand(Int64 commandId, string serializedCommandData)
        {
            // The payload is read as BaseCommand and narrowed with as; a payload of another type,
            // or a null result, falls back to that case's default data.
            var commandData = IntegrationSerializeHelper.DeserializeItem<BaseCommand>(serializedCommandData);
            switch (commandId)
            {
                case (long)VisionlineCommand.TemporaryAccessDoor:
                    return commandData as VisionlineDoorCommandData ?? VisionlineDoorCommandData.GetDefault();

                case (long)VisionlineCommand.EmergencyOpen:
                    return commandData as VisionlineEmergencyOpenCommandData ?? VisionlineEmergencyOpenCommandData.GetDefault();

                case (long)VisionlineCommand.LockDoor:
                    return commandData as VisionlineDoorCommandData ?? VisionlineDoorCommandData.GetDefault();

                case (long)VisionlineCommand.OpenStand:
                    return commandData as VisionlineStandOpenCommandData ?? VisionlineStandOpenCommandData.GetDefault();

                case (long)VisionlineCommand.Log:
                    return commandData as VisionlineUserCommandData ?? VisionlineUserCommandData.GetDefault();

                // Unknown command ids yield null.
                default:
                    return null;
            }
        }

        /// <summary>
        /// Invoke the command.
        /// </summary>
        /// <param name="deviceInfo">
        /// The device info.
        /// </param>
        /// <param name="commandId">
        /// The command ID.
        /// </param>
        /// <param name="serializedCommandData">
        /// The serialized command data.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public bool InvokeCommand(DeviceInfo deviceInfo, Int64 commandId, string serializedCommandData)
        {
            return VisionlineCommandInvoker.InvokeCommand(deviceInfo, commandId, serializedCommandData);
        }
    }
}
