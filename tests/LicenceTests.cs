/*
 * Checks the licence path and the driver's error list: a refused licence key drops the connection
 * to a local SmartPlug, a failed periodic check reports one error and halts polling, and the error
 * list keeps each code once until it is resolved.
 */
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.API.Capabilities.Errors;
using TPLinkDevice;
using Xunit;

namespace Telmero.TPLink.PowerController.Tests
{
    /// <summary>The licence check, whose server (a stand-in) refuses, and the error indicator.</summary>
    public class LicenceTests
    {
        [Fact]
        public void RefusedLicenceKeyStopsTheTransport()
        {
            using var device = new SmartPlug(0, 1);
            using var host = new Host(device.Port);
            host.Connect();
            Assert.True(host.Connected);

            // The assertion follows with no wait, so the refusal must take effect within this
            // call.
            host.SetUserAttribute("licence", "ABCD-1234");

            Assert.False(host.Connected);
        }

        [Fact]
        public void FailedCheckReportsOneLicenceErrorAndStopsPolling()
        {
            using var device = new SmartPlug(0, 1);
            using var host = new Host(device.Port);
            var changes = 0;
            host.ErrorCodesChanged += (sender, e) => changes++;
            host.Connect();
            Assert.True(Host.Until(() => host.IsReady));
            var bank = host.GetPowerBanks().Single();
            // With this poll interval, a poll that survived the failed check would be expected to
            // read back the state flipped below.
            host.SetUserAttribute("pollInterval", (ushort)1);

            // The first check comes one fixed period (60 s) after Initialize.
            Assert.True(Host.Until(() => host.ErrorCodes.Count > 0, 70000));
            Thread.Sleep(500);
            // The device's first output is turned on only after the error appears, so bank.IsOn
            // staying false shows that no poll ran afterwards.
            device.States[0] = true;
            Thread.Sleep(2500);

            Assert.Equal("Trial Expired", host.ErrorCodes.Single().Code);
            Assert.Equal(1, changes);
            Assert.False(bank.IsOn);
        }

        [Fact]
        public void ErrorCodesListEachReportedCodeOnceUntilResolved()
        {
            using var host = new Host(9);
            var changes = 0;
            host.ErrorCodesChanged += (sender, e) => changes++;
            var error = new DeviceErrorCode("E1", DeviceErrorCodeSeverity.Error, "First");

            host.ReportError(error);
            // Reporting the same instance again neither adds it twice nor raises
            // ErrorCodesChanged.
            host.ReportError(error);
            Assert.Same(error, host.ErrorCodes.Single());
            Assert.Equal(1, changes);

            // Resolving a code that was never reported leaves both the list and the change count
            // as they were.
            host.ResolveError(new DeviceErrorCode("E2", DeviceErrorCodeSeverity.Error, "Not listed"));
            Assert.Single(host.ErrorCodes);
            Assert.Equal(1, changes);

            host.ResolveError(error);
            Assert.Empty(host.ErrorCodes);
            Assert.Equal(2, changes);
        }
    }
}
