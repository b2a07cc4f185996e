// Stand-in for the host program that loads the plug-in: it makes the host SDK stand-in and its records, loads
// VisionlineImportPluginDescription and calls it as the host would for the jobs named on its command line.
//
// Usage: HostExample <address> <port> <user> <password> [refresh] [choices] [commands]
//        [invoke <id> [Property=Value ...]] [editor <id>] [persist]
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using IR.Integration.Util;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using DevExpress.XtraEditors.Repository;
using VisionlineCommon;
using VisionlineImportPlugin;
using VisionlineImportPlugin.PluginDescription;

public static class Program
{
    public static int Main(string[] args)
    {
        var host = new HostInterface(19);
        var api = new Api(host);
        MakeRecords(api);

        var plugin = new VisionlineImportPluginDescription();
        plugin.Initialize(host);
        Console.WriteLine("Loaded " + plugin.PluginName);
        host.GetStore(VisionlineImportPluginDescription.IntegrationName).SetValue("example", "started");

        var device = new DeviceInfo { Id = Guid.NewGuid(), Name = "Visionline", DeviceType = plugin.RetrieveNewDeviceType() };
        var settings = (ServerConnectionDetails)plugin.RetrieveAttributesForDefaultEditor(device);
        settings.Address = args[0];
        settings.Port = int.Parse(args[1]);
        settings.Username = args[2];
        settings.Password = args[3];
        settings.DeviceAlarmTypes = "1122,9001";
        device.Attributes = plugin.SerializeDeviceAttributes(device, settings);

        for (var i = 4; i < args.Length; i++)
        {
            try
            {
                switch (args[i])
                {
                    case "refresh":
                        plugin.RefreshDevice(device);
                        var data = IntegrationSerializeHelper.DeserializeItem<VisionlineServerData>(device.Attributes);
                        Console.WriteLine("Alarm types: " + string.Join(", ", data.DeviceAlarmTypes.Select(a => a.id + " " + a.name)));
                        Console.WriteLine("Doors: " + string.Join(", ", data.DeviceDoorChannels.Select(d => d.id + " " + d.doorName)));
                        break;
                    case "choices":
                        var editor = (RepositoryItemCheckedComboBoxEdit)plugin.RetrieveCustomRepositoryEditorForField(device, "DeviceAlarmTypes");
                        Console.WriteLine("Alarm type choices: " + editor.Items.Count + ", first " + editor.Items.First().Value);
                        break;
                    case "commands":
                        foreach (var command in plugin.GetCommands(device))
                            Console.WriteLine($"Command {command.CommandId} {command.CommandName}: {plugin.GetCommand(command.CommandId, null).GetType().Name}");
                        break;
                    case "invoke":
                        var id = long.Parse(args[++i]);
                        var commandData = plugin.GetCommand(id, null);
                        for (; i + 1 < args.Length && args[i + 1].Contains("="); i++)
                        {
                            var pair = args[i + 1].Split(new[] { '=' }, 2);
                            var property = TypeDescriptor.GetProperties(commandData)[pair[0]];
                            property.SetValue(commandData, property.Converter.ConvertFromInvariantString(pair[1]));
                        }
                        var serialized = plugin.SerializePluginObject(commandData);
                        Console.WriteLine($"Invoke command {id}: " + plugin.InvokeCommand(device, id, serialized));
                        break;
                    case "editor":
                        var commandId = long.Parse(args[++i]);
                        var control = (Control)Activator.CreateInstance(plugin.RetrieveCommandEditorType(commandId));
                        ((ICommandEditor)control).CommandData = plugin.GetCommand(commandId, null);
                        control.Dock = DockStyle.Fill;
                        var form = new Form { Text = "Command " + commandId, Width = 480, Height = 360 };
                        form.Controls.Add(control);
                        Application.Run(form);
                        Console.WriteLine("Edited: " + plugin.SerializePluginObject(((ICommandEditor)control).CommandData));
                        break;
                    case "persist":
                        Try("Assign the device's API", () => plugin.AssignDeviceIntegritiAPI(device, api));
                        Try("Begin the persisted connection", () => plugin.BeginPersistedConnection(device));
                        break;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(args[i] + " failed: " + e.Message);
            }
        }

        plugin.Unload();
        Console.WriteLine("Host log:");
        foreach (var line in host.LogLines()) Console.WriteLine("  " + line);
        return 0;
    }

    private static void Try(string what, Action action)
    {
        try
        {
            action();
            Console.WriteLine(what + ": done");
        }
        catch (UnauthorizedAccessException e)
        {
            Console.WriteLine(what + ": the licence refuses (" + e.Message + ")");
        }
    }

    /// <summary>
    /// The host's own records that the import needs: a site, a card template, doors and permission groups
    /// carrying the lock server's ids.
    /// </summary>
    public static void MakeRecords(IApi api)
    {
        api.SaveEntity(new Site { Name = "Hotel" }, "example");
        api.SaveEntity(new CardTemplate { Name = "Visionline card" }, "example");
        foreach (var door in new[] { "101", "102", "POOL", "OFFICE", "STORE" })
        {
            var entity = new Entity { Name = "Door " + door };
            entity.CustomFields[DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME] = door;
            api.SaveEntity(entity, "example");
        }
        foreach (var group in new[] { "Staff", "Guests" })
        {
            var entity = new PermissionGroup { Name = group };
            entity.CustomFields[DatabaseManager.VISIONLINE_ID_CUSTOM_FIELD_NAME] = group;
            api.SaveEntity(entity, "example");
        }
    }
}
