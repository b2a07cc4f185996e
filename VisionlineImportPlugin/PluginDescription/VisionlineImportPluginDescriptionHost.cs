namespace VisionlineImportPlugin.PluginDescription
{
    using System;
    using System.Collections.Generic;

    using IR.Integriti.Integration.Interface;

    /// <summary>
    /// The host facing helpers of the plugin description.
    /// </summary>
    public partial class VisionlineImportPluginDescription
    {
        /// <summary>
        /// Checks that the host is at least the required version.
        /// </summary>
        /// <param name="host">The host interface.</param>
        /// <param name="requiredVersion">The lowest supported host version.</param>
        /// <param name="throwOnFail">True to throw when the host is too old; otherwise it is logged.</param>
        /// <returns>True when the host is supported.</returns>
        public static bool VerifyIntegritiVersionSupported(IHostInterface host, int requiredVersion, bool throwOnFail)
        {
            if (host.Version >= requiredVersion)
            {
                return true;
            }

            var message = $"{IntegrationName} needs host version {requiredVersion} or later, this host is version {host.Version}.";
            if (throwOnFail)
            {
                throw new NotSupportedException(message);
            }

            host.WriteLogMessage(LogLevel.Information, message);
            return false;
        }

        /// <summary>
        /// Hands the choices of a field to the host's default editor.
        /// </summary>
        private static void AssignExtraEditor(object target, string fieldName, Dictionary<object, string> choices)
        {
            HostInterface.AssignExtraEditor(target, fieldName, choices);
        }

        /// <summary>
        /// Called by the host when an entry of the plugin's store changes.
        /// </summary>
        private void StoreCallback(string key, string value)
        {
            HostInterface.WriteLogMessage(LogLevel.Information, $"{IntegrationName} store entry '{key}' changed to '{value}'");
        }
    }
}
