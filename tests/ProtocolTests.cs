/*
 * Hands sysinfo replies straight to the driver's data handler, with no connection opened, and
 * checks how power banks are built and updated. A strip gets one bank per child, numbered from 1
 * in reply order, and a single plug gets bank 1. Later replies switch known banks and append new
 * children, and replies without get_sysinfo are ignored.
 */
using System.Linq;
using Xunit;

namespace Telmero.TPLink.PowerController.Tests
{
    /// <summary>Device replies handed to the driver's protocol through its transport.</summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Two children: S00 is on ("state":1) and named Lamp, and S01 is off and named Fan. The
        /// tests' Replace calls target the "}]" that closes the children list and the only
        /// "state":0.
        /// </summary>
        private const string Strip = "{\"system\":{\"get_sysinfo\":{\"alias\":\"Strip\",\"children\":["
            + "{\"id\":\"S00\",\"state\":1,\"alias\":\"Lamp\"},{\"id\":\"S01\",\"state\":0,\"alias\":\"Fan\"}]}}}";

        [Fact]
        public void StripReplyMakesOneBankPerChildAndMakesTheDriverReady()
        {
            using var host = new Host(9);
            bool? ready = null;
            host.IsReadyChanged += (sender, e) => ready = e.Value;
            Assert.Empty(host.GetPowerBanks());

            host.Reply(Strip);

            Assert.True(ready);
            Assert.True(host.IsReady);
            var banks = host.GetPowerBanks();
            // Bank numbers start at 1 and follow the order of the children in the reply.
            Assert.Equal(new uint[] { 1, 2 }, banks.Select(b => b.Number));
            Assert.Equal(new[] { "Lamp", "Fan" }, banks.Select(b => b.Name));
            Assert.Equal(new[] { true, false }, banks.Select(b => b.IsOn));

            // A later reply with one new child keeps the known banks.
            host.Reply(Strip.Replace("}]", "},{\"id\":\"S02\",\"state\":0,\"alias\":\"Heater\"}]"));
            // The new child is appended after the existing banks, so the order becomes Lamp, Fan,
            // Heater.
            Assert.Equal(new[] { "Lamp", "Fan", "Heater" }, host.GetPowerBanks().Select(b => b.Name));
        }

        [Fact]
        public void SinglePlugReplyMakesBankOne()
        {
            using var host = new Host(9);
            // A plug without children takes its name from alias and its state from relay_state,
            // where 0 means off.
            host.Reply("{\"system\":{\"get_sysinfo\":{\"alias\":\"Kettle\",\"deviceId\":\"P1\",\"relay_state\":0}}}");

            var bank = Assert.Single(host.GetPowerBanks());
            Assert.Equal(1u, bank.Number);
            Assert.Equal("Kettle", bank.Name);
            Assert.False(bank.IsOn);
        }

        [Fact]
        public void LaterReplySwitchesTheKnownBankWithoutAddingOne()
        {
            using var host = new Host(9);
            host.Reply(Strip);
            var fan = host.GetPowerBanks().Last();
            bool? changed = null;
            fan.IsOnChanged += (sender, e) => changed = e.Value;

            // Only Fan has "state":0, so this reply turns Fan on and leaves Lamp as it was.
            host.Reply(Strip.Replace("\"state\":0", "\"state\":1"));

            Assert.True(changed);
            Assert.True(fan.IsOn);
            Assert.Equal(2, host.GetPowerBanks().Count);
        }

        [Fact]
        public void RepliesWithoutSysinfoChangeNothing()
        {
            using var host = new Host(9);
            // Unparsable text must not throw, and none of these three replies creates a bank or
            // sets IsReady.
            host.Reply("not json");
            host.Reply("{\"emeter\":{}}");
            host.Reply("{\"system\":{\"set_relay_state\":{\"err_code\":0}}}");

            Assert.Empty(host.GetPowerBanks());
            Assert.False(host.IsReady);
        }
    }
}
