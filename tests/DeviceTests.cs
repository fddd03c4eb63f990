using System;
using System.Linq;
using System.Threading;
using TPLinkDevice;
using Xunit;

namespace Telmero.TPLink.PowerController.Tests
{
    /// <summary>The driver against the device stand-in, a strip of three, on 127.0.0.1.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, and the host reads it back through Port.
        /// </summary>
        private readonly SmartPlug _device = new SmartPlug(0, 3);
        private readonly Host _host;

        public DeviceTests()
        {
            _host = new Host(_device.Port);
            _host.Connect();
        }

        public void Dispose()
        {
            _host.Dispose();
            _device.Dispose();
        }

        [Fact]
        public void ConnectDiscoversTheStripsOutlets()
        {
            Assert.True(Host.Until(() => _host.IsReady));
            Assert.True(_host.Connected);
            Assert.Equal(new uint[] { 1, 2, 3 }, _host.GetPowerBanks().Select(b => b.Number));

            // Connecting again after a disconnect reaches the device again.
            _host.Disconnect();
            // Requests counts every request the device has parsed. A rise after the second Connect
            // shows that the driver sent something over the new connection.
            var requests = _device.Requests;
            _host.Connect();
            Assert.True(Host.Until(() => _device.Requests > requests));
        }

        [Fact]
        public void CommandsGoOutOnceTheDeviceAnswersAfterAFailedConnect()
        {
            // Starting a device and disposing it at once leaves a port with nothing listening, so
            // this host's first connect fails.
            var absent = new SmartPlug(0, 3);
            absent.Dispose();
            using var host = new Host(absent.Port);
            host.Connect();
            Thread.Sleep(500);

            // A device now listens on that same port. With a one-second poll interval set, the
            // driver is expected to reach it and become ready.
            using var device = new SmartPlug(absent.Port, 3);
            host.SetUserAttribute("pollInterval", (ushort)1);

            Assert.True(Host.Until(() => host.IsReady));
        }

        [Fact]
        public void SwitchingBankTwoOnSwitchesOnlyTheSecondOutlet()
        {
            Assert.True(Host.Until(() => _host.IsReady));
            // Bank number 2 is the second outlet, which is index 1 of States.
            _host.GetPowerBanks().Single(b => b.Number == 2).On();

            Assert.True(Host.Until(() => _device.States[1]));
            // Outlets 1 and 3 staying off shows the command named only the second outlet.
            Assert.Equal(new[] { false, true, false }, _device.States);
        }

        [Fact]
        public void PollIntervalBringsTheDevicesStateIntoTheBanks()
        {
            Assert.True(Host.Until(() => _host.IsReady));
            var bank = _host.GetPowerBanks().First();
            // With the interval at 0, the test switches outlet 1 directly at the device. After 2.5
            // s the bank must still read off, which shows no poll brought the change in.
            _host.SetUserAttribute("pollInterval", (ushort)0);
            _device.States[0] = true;
            Thread.Sleep(2500);
            Assert.False(bank.IsOn);

            _host.SetUserAttribute("pollInterval", (ushort)1);

            // Once the interval is back at one second, the device's state is expected to reach the
            // bank.
            Assert.True(Host.Until(() => bank.IsOn));
        }

        [Fact]
        public void DisconnectAndDisposeStopTheDriver()
        {
            Assert.True(Host.Until(() => _host.IsReady));
            _host.SetUserAttribute("pollInterval", (ushort)1);

            _host.Disconnect();
            Assert.False(_host.Connected);

            _host.Dispose();
            // The 500 ms lets any request already on its way arrive before the count is taken. No
            // new request may then arrive in the next 2.5 s.
            Thread.Sleep(500);
            var requests = _device.Requests;
            Thread.Sleep(2500);
            Assert.Equal(requests, _device.Requests);
        }
    }
}
