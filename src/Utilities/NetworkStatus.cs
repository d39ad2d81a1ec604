/*
 * NetworkStatus computes the first value in its static constructor and then subscribes to both
 * NetworkChange events. Each notification runs Update, which rechecks the interfaces under a lock
 * and compares the result with the stored IsAvailable. It raises AvailabilityChanged with a
 * NetworkStatusChangedArgs carrying the new value only when the value differs.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Zalrazo.Utilities
{
    public delegate void NetworkStatusChangedHandler(object sender, NetworkStatusChangedArgs e);

    public class NetworkStatusChangedArgs : EventArgs
    {
        public NetworkStatusChangedArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; }
    }

    /// <summary>
    /// Starts on first use. The network counts as available while an interface other than loopback
    /// or tunnel is up. AvailabilityChanged is raised on a background thread, only when that flips.
    /// </summary>
    public static class NetworkStatus
    {
        private static readonly object _lock = new object();

        public static bool IsAvailable { get; private set; }

        public static event NetworkStatusChangedHandler AvailabilityChanged;

        static NetworkStatus()
        {
            IsAvailable = CheckAvailability();
            // Either notification only triggers a recheck, so repeated or overlapping
            // notifications raise nothing unless the computed value differs from the stored one.
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => Update();
            NetworkChange.NetworkAddressChanged += (sender, e) => Update();
        }

        private static void Update()
        {
            bool isAvailable;
            // Taking the lock around the check and the assignment means two concurrent
            // notifications cannot both see the same flip and both raise the event.
            lock (_lock)
            {
                isAvailable = CheckAvailability();
                if (isAvailable == IsAvailable)
                    return;
                IsAvailable = isAvailable;
            }

            // The log and the event run after the lock is released, so a slow handler does not
            // hold up a concurrent Update.
            Log.Instance.Info("Network availability changed. IsAvailable = " + isAvailable);
            AvailabilityChanged?.Invoke(null, new NetworkStatusChangedArgs(isAvailable));
        }

        private static bool CheckAvailability()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }
    }
}
