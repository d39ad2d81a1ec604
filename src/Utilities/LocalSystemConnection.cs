/*
 * Asks WinINet's InternetGetConnectedState whether the system reports an internet connection and
 * can return the connection flags it sets; the parameterless overload throws those flags away.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Zalrazo.Service;

namespace Zalrazo.Utilities
{
    public static class LocalSystemConnection
    {
        /// <summary>
        /// The second argument is reserved and passed as 0.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        static extern bool InternetGetConnectedState(out ConnectionStates lpdwFlags, int dwReserved);

        public static bool IsConnectedToInternet(out ConnectionStates connectionStates)
        {
            connectionStates = ConnectionStates.Unknown;

            return InternetGetConnectedState(out connectionStates, 0);
        }

        public static bool IsConnectedToInternet()
        {
            ConnectionStates connectionStates = ConnectionStates.Unknown;

            return IsConnectedToInternet(out connectionStates);
        }
    }
}
