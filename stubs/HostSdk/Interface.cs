// Stand-in for the host program's plug-in SDK (IR.Integriti.Integration.Interface): the interfaces the
// plug-in implements or calls, and a small in-memory host that plays the host's part for the example and tests.
using System;
using System.Collections.Generic;
using System.Linq;
using IR.Integriti.DbObjects;
using IR.Integriti.Integration.Interface.InterfaceTypes;

namespace IR.Integriti.Integration.Interface
{
    public enum LogLevel { Debug, Information }

    public interface IPluginDescription
    {
        Guid PluginId { get; }
        string PluginName { get; }
        void Initialize(IHostInterface hostInterface);
        void Unload();
    }

    public interface ISpecifyTargetProcessorType
    {
        ProcessorType GetTargetProcessorType();
    }

    public interface IUseDefaultConfigurationEditor
    {
        object RetrieveAttributesForDefaultEditor(DeviceInfo context);
        string SerializeDeviceAttributes(DeviceInfo context, object attributes);
        object RetrieveCustomRepositoryEditorForField(DeviceInfo context, string fieldName);
    }

    public interface IIntegritiPluginDescription
    {
        DeviceType RetrieveNewDeviceType();
        Type RetrieveEditorType(DeviceInfo context);
        string SerializePluginObject(object data);
        IDeviceConnection CreateDeviceConnection(DeviceInfo cameraInfo);
        Type RetrieveDeviceConnectionType(DeviceInfo deviceInfo);
        string RetrieveIntegrationKey();
        void AssignDeviceIntegritiAPI(DeviceInfo device, IApi integritiAPI);
    }

    public interface IPersistedConnection
    {
        void BeginPersistedConnection(DeviceInfo device);
        void StopPersistedConnection(Guid deviceId);
    }

    public interface ICommandProvider
    {
        Type RetrieveCommandEditorType(long commandId);
        List<PluginCommand> GetCommands(DeviceInfo device);
        object GetCommand(long commandId, string serializedCommandData);
        bool InvokeCommand(DeviceInfo deviceInfo, long commandId, string serializedCommandData);
    }

    public interface IRefreshDevice
    {
        void RefreshDevice(DeviceInfo deviceInfo);
    }

    /// <summary>What a command editor control offers the host: the command data it edits.</summary>
    public interface ICommandEditor
    {
        object CommandData { get; set; }
    }

    public interface IHostInterface
    {
        int Version { get; }
        PluginStore GetStore(string name);
        void GetLicense(DeviceInfo device, int featureNumber, string integrationName);
        void CheckLicense(int featureNumber, bool throwOnFail);
        void AssignExtraEditor(object target, string fieldName, Dictionary<object, string> choices);
        void WriteLogMessage(string message, Exception e);
        void WriteLogMessage(LogLevel level, string message);
        void WriteInvalidStateMessage();
    }

    /// <summary>A named key/value store of the host; subscribers hear of every change.</summary>
    public class PluginStore
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private event Action<string, string> changed;

        public void SubscribeForChanges(Action<string, string> callback) { changed += callback; }

        public void UnSubscribeForChanges(Action<string, string> callback) { changed -= callback; }

        public void SetValue(string key, string value)
        {
            values[key] = value;
            changed?.Invoke(key, value);
        }
    }

    /// <summary>The host stand-in: keeps its log lines, extra editors and stores in memory.</summary>
    public class HostInterface : IHostInterface
    {
        private readonly Dictionary<string, PluginStore> stores = new Dictionary<string, PluginStore>();
        private readonly List<string> log = new List<string>();

        public HostInterface(int version) { Version = version; }

        public int Version { get; set; }
        public Dictionary<string, Dictionary<object, string>> ExtraEditors { get; } = new Dictionary<string, Dictionary<object, string>>();

        public PluginStore GetStore(string name)
        {
            lock (stores)
            {
                if (!stores.TryGetValue(name, out var store)) stores[name] = store = new PluginStore();
                return store;
            }
        }

        // No licence can be had from this stand-in.
        public void GetLicense(DeviceInfo device, int featureNumber, string integrationName)
        {
            throw new UnauthorizedAccessException($"No licence for feature {featureNumber} ({integrationName})");
        }

        public void CheckLicense(int featureNumber, bool throwOnFail)
        {
            throw new UnauthorizedAccessException($"No licence for feature {featureNumber}");
        }

        public void AssignExtraEditor(object target, string fieldName, Dictionary<object, string> choices)
        {
            ExtraEditors[fieldName] = choices;
        }

        public void WriteLogMessage(string message, Exception e) { Add("Error", message + " " + e?.Message); }

        public void WriteLogMessage(LogLevel level, string message) { Add(level.ToString(), message); }

        public void WriteInvalidStateMessage() { Add("Error", "Invalid state"); }

        internal void Add(string level, string message)
        {
            lock (log) log.Add(level + ": " + message);
        }

        public string[] LogLines() { lock (log) return log.ToArray(); }
    }

    public interface IApi
    {
        List<T> GetEntities<T>() where T : Entity;
        void SaveEntity(Entity entity, string reason);
        void DeleteEntity(Entity entity);
        void SetIntegritiInterfaceStatusInfo(DeviceInfo device, DeviceState state, string info);
        void SetDeviceConnecting(DeviceInfo device);
        void SetDeviceConnected(DeviceInfo device);
        void SetDeviceConnectionFailed(DeviceInfo device, Exception e);
        void SetDeviceDisconnected(DeviceInfo device);
        void SetDeviceOffline(DeviceInfo device);
        void SetDeviceOnline(DeviceInfo device);
        void WriteLogMessage(string message, Exception e);
        void WriteLogMessage(LogLevel level, string message);
        void WriteLogMessage(LogLevel level, string message, DeviceInfo device, object source, Transitions transition, Levels eventLevel, DateTimeOffset time);
        void WriteLogMessage(string message, DeviceInfo device, object source, Transitions transition, Levels eventLevel, DateTimeOffset time);
        void WriteLogMessage(DeviceInfo device, object source, string eventName, string message, Transitions transition, DateTimeOffset time);
    }

    /// <summary>The host's records and device states, kept in memory; log lines go to the host's log.</summary>
    public class Api : IApi
    {
        private readonly HostInterface host;
        private readonly List<Entity> entities = new List<Entity>();
        private int nextId = 1;

        public Api(HostInterface host) { this.host = host; }

        public Dictionary<Guid, string> DeviceStates { get; } = new Dictionary<Guid, string>();

        public List<T> GetEntities<T>() where T : Entity
        {
            lock (entities) return entities.OfType<T>().ToList();
        }

        public void SaveEntity(Entity entity, string reason)
        {
            lock (entities)
            {
                if (entity.Id == 0) entity.Id = nextId++;
                if (!entities.Contains(entity)) entities.Add(entity);
                foreach (var card in (entity as User)?.Cards ?? new List<Card>())
                {
                    if (card.Id == 0) card.Id = nextId++;
                    if (!entities.Contains(card)) entities.Add(card);
                }
            }
            host.Add("Information", $"Saved {entity.GetType().Name} '{entity.Name}' ({reason})");
        }

        public void DeleteEntity(Entity entity)
        {
            lock (entities) entities.Remove(entity);
            host.Add("Information", $"Deleted {entity.GetType().Name} '{entity.Name}'");
        }

        private void State(DeviceInfo device, string state)
        {
            lock (DeviceStates) DeviceStates[device.Id] = state;
            host.Add("State", device.Name + " " + state);
        }

        public string DeviceState(DeviceInfo device)
        {
            lock (DeviceStates) return DeviceStates.TryGetValue(device.Id, out var state) ? state : null;
        }

        public void SetIntegritiInterfaceStatusInfo(DeviceInfo device, DeviceState state, string info) { State(device, state + " " + info); }
        public void SetDeviceConnecting(DeviceInfo device) { State(device, "Connecting"); }
        public void SetDeviceConnected(DeviceInfo device) { State(device, "Connected"); }
        public void SetDeviceConnectionFailed(DeviceInfo device, Exception e) { State(device, "ConnectionFailed " + e.Message); }
        public void SetDeviceDisconnected(DeviceInfo device) { State(device, "Disconnected"); }
        public void SetDeviceOffline(DeviceInfo device) { State(device, "Offline"); }
        public void SetDeviceOnline(DeviceInfo device) { State(device, "Online"); }

        public void WriteLogMessage(string message, Exception e) { host.WriteLogMessage(message, e); }
        public void WriteLogMessage(LogLevel level, string message) { host.WriteLogMessage(level, message); }

        public void WriteLogMessage(LogLevel level, string message, DeviceInfo device, object source, Transitions transition, Levels eventLevel, DateTimeOffset time)
        {
            host.Add(level.ToString(), $"[{device?.Name} {transition} {eventLevel} {time:s}] {message}");
        }

        public void WriteLogMessage(string message, DeviceInfo device, object source, Transitions transition, Levels eventLevel, DateTimeOffset time)
        {
            host.Add("Error", $"[{device?.Name} {transition} {eventLevel} {time:s}] {message}");
        }

        public void WriteLogMessage(DeviceInfo device, object source, string eventName, string message, Transitions transition, DateTimeOffset time)
        {
            host.Add("Event", $"[{device?.Name} {transition} {time:s}] {eventName}: {message}");
        }
    }
}

namespace IR.Integriti.Integration.Interface.InterfaceTypes
{
    public enum DeviceType { Plugin, Gateway }

    public enum ProcessorType { Video }

    public enum DeviceState { Offline, Online }

    public enum Transitions { Triggered = 1, UsersImported = 8000, UsersRemoved = 8001 }

    public enum Levels { Information = 3 }

    public class DeviceInfo
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DeviceType DeviceType { get; set; }
        public string Attributes { get; set; }
        public DeviceInfo Parent { get; set; }
    }

    public class PluginCommand
    {
        public long CommandId { get; set; }
        public string CommandName { get; set; }
    }

    public interface IDeviceConnection
    {
    }
}
