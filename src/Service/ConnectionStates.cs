using System;

namespace Zalrazo.Service
{
    /// <summary>
    /// The flags that wininet's InternetGetConnectedState gives back.
    /// </summary>
    [Flags]
    public enum ConnectionStates
    {
        Unknown = 0,
        Modem = 0x01,
        LAN = 0x02,
        Proxy = 0x04,
        ModemBusy = 0x08,
        RasInstalled = 0x10,
        Offline = 0x20,
        Configured = 0x40
    }
}
