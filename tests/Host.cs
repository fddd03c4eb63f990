using System;
using System.Diagnostics;
using System.Threading;
using Crestron.SimplSharp;

namespace Telmero.TPLink.PowerController.Tests
{
    /// <summary>The driver initialized as the host does it, and able to hand it a reply as its transport does.</summary>
    public class Host : TPLinkEpcDriver
    {
        public Host(int port)
        {
            Initialize(IPAddress.Parse("127.0.0.1"), port);
        }

        public void Reply(string json) => ConnectionTransport.DataHandler(json);

        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < milliseconds)
                Thread.Sleep(20);
            return condition();
        }
    }
}
