// Stand-in for the Crestron SDK's Crestron.SimplSharp that the processor provides: timers, the error log,
// the Ethernet helper and IPAddress, over .NET's own classes.
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;

namespace Crestron.SimplSharp
{
    public delegate void CTimerCallbackFunction(object userSpecific);

    /// <summary>Calls back after dueTime ms, then every repeatPeriod ms, on the thread pool.</summary>
    public class CTimer : IDisposable
    {
        private readonly Timer _timer;

        public CTimer(CTimerCallbackFunction callback, object userSpecific, long dueTime, long repeatPeriod)
        {
            _timer = new Timer(state =>
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    ErrorLog.Exception("CTimer callback", ex);
                }
            }, userSpecific, dueTime, repeatPeriod);
        }

        public void Stop() => _timer.Change(Timeout.Infinite, Timeout.Infinite);

        public void Reset(long dueTime, long repeatPeriod) => _timer.Change(dueTime, repeatPeriod);

        public void Dispose() => _timer.Dispose();
    }

    public static class ErrorLog
    {
        public static void Exception(string message, Exception ex) => Console.WriteLine("Exception: {0} {1}", message, ex.Message);
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>The MAC address of this machine's network adapter at that index, loopback left out.</summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short ethernetAdapter)
        {
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => n.GetPhysicalAddress().GetAddressBytes())
                .ElementAtOrDefault(ethernetAdapter) ?? new byte[0];
            return string.Join(":", mac.Select(b => b.ToString("x2")));
        }
    }

    public class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        public static IPAddress Parse(string ipString) => new IPAddress(System.Net.IPAddress.Parse(ipString));

        public override string ToString() => _address.ToString();
    }
}
