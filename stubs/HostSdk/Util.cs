// Stand-in for the host program's utility SDK (IR.Integration.Util, IR.Util): plug-in logging,
// XML serialization of plug-in settings, call tracing and card number conversion.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Xml.Serialization;
using IR.Integriti.Integration.Interface;
using IR.Integriti.Integration.Interface.InterfaceTypes;
using IR.Util;

namespace IR.Util
{
    /// <summary>How card number text is turned into card data bytes.</summary>
    public enum CardDataFormat { Hexadecimal, Decimal, Ascii }
}

namespace IR.Integration.Util
{
    public enum IRLogSource { IR_Comms }

    public interface IPluginLog
    {
        void InvokeCheckPoint(DeviceInfo device);
    }

    /// <summary>Writes a plug-in's log lines at or above its level to the host log.</summary>
    public class LoggingOracle : IPluginLog
    {
        public enum LogLevel { Debug, Info, Warning, Error }

        private readonly string name;
        private readonly IHostInterface host;
        private readonly LogLevel level;

        public LoggingOracle(string name, IHostInterface host, LogLevel level)
        {
            this.name = name;
            this.host = host;
            this.level = level;
        }

        public void Log(LogLevel logLevel, string message, Exception e = null)
        {
            if (logLevel < level) return;
            var text = name + ": " + message + (e == null ? "" : " " + e.Message);
            host.WriteLogMessage(logLevel == LogLevel.Debug ? Integriti.Integration.Interface.LogLevel.Debug : Integriti.Integration.Interface.LogLevel.Information, text);
        }

        public void LogInfo(DeviceInfo device, IRLogSource source, string action, string message) { Log(LogLevel.Info, $"{device.Name} {source} {action} {message}"); }
        public void LogInfo(DeviceInfo device) { Log(LogLevel.Debug, device.Name + " processing"); }
        public void LogComplete(DeviceInfo device) { Log(LogLevel.Debug, device.Name + " complete"); }
        public void LogProcessingFinished(DeviceInfo device) { Log(LogLevel.Debug, device.Name + " processing finished"); }
        void IPluginLog.InvokeCheckPoint(DeviceInfo device) { Log(LogLevel.Debug, device.Name + " check point"); }

        public void InvokeStatusNotification(DeviceInfo device, Dictionary<string, int> counts)
        {
            Log(LogLevel.Info, device.Name + " status: " + string.Join(", ", counts.Select(c => c.Key + "=" + c.Value)));
        }
    }

    public static class IntegrationSerializeHelper
    {
        public static string SerializeItem<T>(T item)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, item);
                return writer.ToString();
            }
        }

        public static T DeserializeItem<T>(string text) where T : class
        {
            if (string.IsNullOrEmpty(text)) return null;
            using (var reader = new StringReader(text))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }

    /// <summary>Keeps a trace of the calls made.</summary>
    public static class Stack
    {
        public enum LogType { Call }

        public static List<string> Calls { get; } = new List<string>();

        public static void Add(string source, string method, LogType type)
        {
            lock (Calls) Calls.Add(source + "." + method + " " + type);
        }
    }

    public static class StreamConversion
    {
        public static byte[] Convert(string cardNumber, CardDataFormat format)
        {
            switch (format)
            {
                case CardDataFormat.Decimal:
                    return BigInteger.Parse(cardNumber).ToByteArray().Reverse().SkipWhile((b, i) => b == 0 && i == 0).ToArray();
                case CardDataFormat.Ascii:
                    return Encoding.ASCII.GetBytes(cardNumber);
                default:
                    var hex = cardNumber.Length % 2 == 0 ? cardNumber : "0" + cardNumber;
                    return Enumerable.Range(0, hex.Length / 2).Select(i => System.Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
            }
        }

        public static string ToHexString(byte[] data)
        {
            return data == null ? null : string.Concat(data.Select(b => b.ToString("X2")));
        }
    }
}
