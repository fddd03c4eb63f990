using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Capabilities.PowerManagement;
using System;

namespace Telmero.TPLink.PowerController
{
    /// <summary>
    /// One outlet of the device as a power bank. On and Off set IsOn and raise IsOnChanged, which the
    /// driver turns into the relay command for the outlet's device id.
    /// </summary>
    public class TPLinkPowerBank : IPowerBank, IDisposable
    {
        /// <param name="isOnline">Whether the device reported the outlet; every outlet in a reply is.</param>
        public TPLinkPowerBank(uint number, string alias, bool isOn, string id, bool isOnline)
        {
            Number = number;
            Name = alias;
            IsOn = isOn;
            Id = id;
        }

        public uint Number { get; }
        public string Name { get; }
        public string Id { get; }
        public bool IsOn { get; private set; }

        public event EventHandler<ValueEventArgs<bool>> IsOnChanged;
        public event EventHandler<ValueEventArgs<double>> PowerChanged;

        /// <summary>
        /// Nothing to set up: the state comes with the constructor and from the device's replies, so this
        /// sends nothing.
        /// </summary>
        public void Initialize()
        {
        }

        public void On()
        {
            SetIsOn(true);
        }

        public void Off()
        {
            SetIsOn(false);
        }

        private void SetIsOn(bool isOn)
        {
            IsOn = isOn;
            IsOnChanged?.Invoke(this, new ValueEventArgs<bool>(isOn));
        }

        /// <summary>Drops every handler, so a disposed outlet raises nothing.</summary>
        public void Dispose()
        {
            IsOnChanged = null;
            PowerChanged = null;
        }
    }
}
