/*
 * Library-wide entry points: a probe for native support, the assembly version, the profile IDs
 * from the configuration XML, and a static event for transport status changes.
 * RegisterDeviceStatusCallback connects the native device-status callback to
 * TransportStatusChanged, which is raised with a null sender.
 */
using System;
using System.Collections.Generic;
using static Interop.Sap;

namespace Quavilor.Sap
{
    public static class Service
    {
        internal const string LOG_TAG = "Quavilor.Sap";
        /// <summary>
        /// Holds the delegate given to the native library so it stays reachable for as long as the
        /// native side may call it.
        /// </summary>
        internal static Interop.Sap.DeviceStatusChangedCallback DeviceStatusChangedCallback;

        /// <summary>
        /// Probes by creating a native agent and destroying it immediately. Only a
        /// NotSupportedException gives false; success or any other exception gives true.
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                try
                {
                    AgentCreate(out var ptr).Assert("sap_agent_create");
                    AgentDestroy(ptr).Assert("sap_agent_destroy");
                    return true;
                }
                catch (NotSupportedException)
                {
                    return false;
                }
                catch (Exception)
                {
                    return true;
                }
            }
        }

        public static string Version
        {
            get
            {
                var version = typeof(Service).Assembly.GetName().Version;
                return version.ToString();
            }
        }

        /// <summary>
        /// Loads the configuration XML again on each access, through
        /// ParseXMLHelper.GetProfilesNames.
        /// </summary>
        public static IEnumerable<string> Profiles => ParseXMLHelper.GetProfilesNames();

        public class TransportStatusEventArgs : EventArgs
        {
            public readonly TransportTypes TransportType;
            public readonly SapDeviceStatus DeviceStatus;

            internal TransportStatusEventArgs(TransportTypes transportType, SapDeviceStatus deviceStatus)
            {
                TransportType = transportType;
                DeviceStatus = deviceStatus;
            }
        }

        /// <summary>
        /// On accessory transport status changed.
        /// </summary>
        public static event EventHandler<TransportStatusEventArgs> TransportStatusChanged;

        internal static void RegisterDeviceStatusCallback()
        {
            // The native device status and transport type are cast to the public enums by numeric
            // value. The third argument is ignored.
            DeviceStatusChangedCallback = (status, type, value) =>
                TransportStatusChanged?.Invoke(null,
                    new TransportStatusEventArgs((TransportTypes) type, (SapDeviceStatus) status));
            Interop.Sap.SetDeviceStatusChangedCB(DeviceStatusChangedCallback, IntPtr.Zero);
        }
    }
}
