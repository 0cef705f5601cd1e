/*
 * Holds process-wide SAP service state: it reports platform support, this assembly's version and
 * the profile names, and relays native device status changes to a managed event. The first
 * subscription to TransportStatusChanged registers DeviceStatusChangedHandler with the native
 * layer, keeping the delegate in a static field. On each native report, a detached device makes
 * every agent in Agent.s_Agents invalidate its peers on that transport. The event is raised
 * afterwards with a null sender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quavilor.Sap
{
    public static class Service
    {
        /// <summary>
        /// Keeps the delegate handed to native code reachable while it is registered; a non-null
        /// value also marks that registration has already been done.
        /// </summary>
        internal static Interop.Sap.DeviceStatusChangedCallback DeviceStatusChangedCallback;
        internal const string LOG_TAG = "Quavilor.Sap";

        public class TransportStatusEventArgs : EventArgs
        {
            public readonly TransportTypes TransportType;
            public readonly SapDeviceStatus DeviceStatus;

            internal TransportStatusEventArgs(Interop.Sap.DeviceStatus deviceStatus, Interop.Sap.TransportType transportType)
            {
                // Both casts go by underlying numeric value, so each native value becomes the
                // managed member with the same number.
                this.TransportType = (TransportTypes)transportType;
                this.DeviceStatus = (SapDeviceStatus)deviceStatus;
            }
        }

        private static EventHandler<TransportStatusEventArgs> transportStatusChanged;

        /// <summary>
        /// Whether Quavilor.Sap is supported or not.
        /// Returns false when "http://developer.quavilor.com/tizen/feature/network.accessory_protocol" is not found.
        /// </summary>
        public static bool IsSupported
        {
            get
            {
                // A failed lookup throws rather than returning false, so false means the feature
                // key was read and reported as unsupported.
                if (!Tizen.System.Information.TryGetValue("http://developer.quavilor.com/tizen/feature/network.accessory_protocol", out bool value))
                {
                    throw new SapException("Failed to check the SAP support status.");
                }

                return value;
            }
        }

        /// <summary>
        /// Returns the version of SAP service
        /// </summary>
        public static string Version
        {
            get
            {
                // This is the version of this managed assembly, read through reflection.
                return Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Gets available profiles
        /// </summary>
        public static IEnumerable<string> Profiles
        {
            get
            {
                return ParseXMLHelper.GetProfilesNames();
            }
        }

        internal static void RegisterDeviceStatusCallback()
        {
            DeviceStatusChangedCallback = DeviceStatusChangedHandler;
            Interop.Sap.SetDeviceStatusChangedCB(DeviceStatusChangedCallback, IntPtr.Zero);
        }

        /// <summary>
        /// This event is invoked when device's transport status is changed.
        /// TransportStatusEventArgs contains last transport status and deviceStatus.
        /// </summary>
        public static event EventHandler<TransportStatusEventArgs> TransportStatusChanged
        {
            add
            {
                // Native registration happens only on the first add; removing every handler later
                // does not unregister it, so the field stays set.
                if (DeviceStatusChangedCallback == null)
                {
                    RegisterDeviceStatusCallback();
                }
                transportStatusChanged += value;
            }
            remove
            {
                // Removing a handler when none is subscribed only logs and changes nothing.
                if (transportStatusChanged == null)
                {
                    Tizen.Log.Info(LOG_TAG, "There is no event handler");
                    return;
                }
                transportStatusChanged -= value;
            }
        }

        private static void DeviceStatusChangedHandler(Interop.Sap.DeviceStatus deviceStatus, Interop.Sap.TransportType transportType, IntPtr userData)
        {
            var transport = (TransportTypes)transportType;
            Tizen.Log.Debug(LOG_TAG, string.Format("deviceStatus={0} transport={1}", deviceStatus, transportType));
            // Only SAP_DEVICE_DETACHED invalidates peers; any other status just raises the event.
            if (deviceStatus == Interop.Sap.DeviceStatus.SAP_DEVICE_DETACHED)
            {
                foreach (var agent in Agent.s_Agents.Values)
                {
                    agent.Peers.Invalidate(transport);
                }
            }
            // The event is raised after invalidation, so handlers already see the invalidated
            // peers.
            transportStatusChanged?.Invoke(null, new TransportStatusEventArgs(deviceStatus, transportType));
        }
    }
}
