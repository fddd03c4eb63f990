/*
 * Exposes a networked multi-outlet power device to the Crestron driver framework as a power-bank
 * container that also reports readiness and errors. Initialize builds a TPLinkTransport and a
 * TPLinkProtocol, subscribes to the protocol's events and starts a licence timer, so the
 * protocol-backed members return empty results until it has run. When the protocol connects, the
 * driver requests system info. When the outlet list grows, the driver marks itself ready, and
 * GetPowerBanks then attaches handlers that turn an outlet's IsOn change into a set_relay_state
 * command. Every 60 s a licence check stops protocol polling on failure and raises or resolves an
 * entry in ErrorCodes.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.PowerManagement;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.SimplSharp;
using Crestron.SimplSharp.Reflection;
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.API.Capabilities.Events;
using Crestron.DeviceDrivers.API.Capabilities.Errors;
using Crestron.DeviceDrivers.API;
using Crestron.DeviceDrivers.API.Collections;

namespace Telmero.TPLink.PowerController
{
    public class TPLinkEpcDriver : ABasicDriver, ITcp, ISerial, Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBankContainer, Crestron.DeviceDrivers.API.Capabilities.Communications.IReadyIndicator, Crestron.DeviceDrivers.API.Capabilities.Errors.IErrorIndicator
    {
        /// <summary>
        /// Both PrintLog methods put this value in front of every log line, including the one in
        /// TPLinkProtocol.
        /// </summary>
        public static string VERSION = "1.0.0";

		public const int PRODUCT = 613;
		/// <summary>
		/// Created in Initialize from PRODUCT, the MAC address of adapter 0, the driver GUID and
		/// the driver version. Its value comes from the "licence" user attribute, and CheckLicence
		/// queries it.
		/// </summary>
		private DriverCentral lic;
        
        private CTimer licTimer;
        private const int LICENCE_POLL_TIME = 60000;

        /// <summary>
        /// Holds the error raised on the first failed licence check. While it is null no licence
        /// error has been raised, so later failures do not report a second one.
        /// </summary>
        private DeviceErrorCode licError = null;

		public TPLinkEpcDriver()
		{
		}


        TPLinkProtocol _tplinkProtocol;
        TPLinkTransport _tplinkTransport;

        #region API Init

        public void Initialize(IPAddress ipAddress, int port)
        {
            PrintLog($"==================================");
            PrintLog($"Initialize TP-Link Power Bank");
            PrintLog($"Version: {VERSION}");
            PrintLog($"==================================");

            // Starts as an empty array so the Contains and Count calls in ReportError and
            // ResolveError have an array to work on.
            ErrorCodes = ImmutableArray<DeviceErrorCode>.Empty;

            string mac = CrestronEthernetHelper.GetEthernetParameter(CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            lic = new DriverCentral(PRODUCT, mac, DriverData.CrestronSerialDeviceApi.GeneralInformation.Guid.ToString(), DriverData.CrestronSerialDeviceApi.GeneralInformation.DriverVersion);

            _tplinkTransport = new TPLinkTransport
            {
                EnableLogging = EnableLogging,
                EnableRxDebug = EnableRxDebug,
                EnableTxDebug = EnableTxDebug
            };
            // The transport is initialised with the address and port before it is handed to the
            // protocol below.
            _tplinkTransport.Initialize(ipAddress.ToString(), port);

            
            // Licence updates are routed straight to the transport's OnLicenceUpdate handler.
            lic.LicenceUpdate += new DriverCentral.LicenceRequestEventHandler(_tplinkTransport.OnLicenceUpdate);

            // Assigned before the protocol is constructed, because the protocol takes this
            // transport in its constructor.
            ConnectionTransport = _tplinkTransport;

            _tplinkProtocol = new TPLinkProtocol(ConnectionTransport, Id)
            {
                EnableLogging = InternalEnableLogging,
                CustomLogger = InternalCustomLogger,
                EnableStackTrace = InternalEnableStackTrace,
            };

            // Removing each handler before adding it keeps every handler attached at most once.
            _tplinkProtocol.AttribUpdate -= OnAttribUpdate;
            _tplinkProtocol.AttribUpdate += OnAttribUpdate;
            _tplinkProtocol.IsConnectedChanged -= TPLinkProtocol_IsConnectedChanged;
            _tplinkProtocol.IsConnectedChanged += TPLinkProtocol_IsConnectedChanged;
            _tplinkProtocol.OutletsChanged -= TPLinkProtocol_OutletsChanged;
            _tplinkProtocol.OutletsChanged += TPLinkProtocol_OutletsChanged;

            _tplinkProtocol.Initialize(DriverData);

            DeviceProtocol = _tplinkProtocol;

            // The first check runs 60000 ms after Initialize and then repeats at that interval
            // until Dispose stops the timer.
            licTimer = new CTimer(CheckLicence, null, LICENCE_POLL_TIME, LICENCE_POLL_TIME);
        }

        /// <summary>
        /// Every failed check stops the protocol's poll timer, but the error is reported only while
        /// licError is still null. A passing check after a failure resolves the stored error and
        /// removes it from ErrorCodes.
        /// </summary>
        private void CheckLicence(object userSpecific)
        {
            Log("Checking Licence");
            var check = lic.CheckLicence();
            if (!check)
            {
                PrintLog("Licence Failed > Stopping Poll");
                _tplinkProtocol.StopTimer();
            }
            if (!check && licError == null)
            {
                licError = new DeviceErrorCode("Trial Expired", DeviceErrorCodeSeverity.Error, "Licence Check Failure, Please check that the licence has been entered correctly");
                ReportError(licError);
            }
            else if (check && licError != null)
            {
                ResolveError(licError);
            }
        }

        /// <summary>
        /// Receives string user attributes forwarded by the protocol's SetUserAttribute. Only the
        /// "licence" attribute has any effect, and its value is passed to lic.Init.
        /// </summary>
        private void OnAttribUpdate(object sender, AttribEventArgs args)
        {
            Log(String.Format("ATTRIB: name: {0}, value: {1}", args.name, args.value));
            if(args.name == "licence"){
				lic.Init(args.value);
            }
        }

        /// <summary>
        /// Stops the licence timer before base disposal. Any exception is logged instead of
        /// propagating to the caller.
        /// </summary>
        public override void Dispose()
        {
            try
            { 
                if(licTimer != null)
                {
                    licTimer.Stop();
                }
                base.Dispose();
            }
            catch (Exception ex)
            {
                PrintLog("TPLinkEpcDriver.Dispose exception: {0}", ex.Message);
            }
        }


    
        private void TPLinkProtocol_IsConnectedChanged(object sender, ValueEventArgs<bool> e)
        {
            PrintLog($"TPLinkProtocol_IsConnectedChanged");
            // Mirrors the protocol's connection state. On connect, system info is requested at
            // once, so outlets are found without waiting for a poll tick.
            Connected = e.Value;

            if (Connected)
            {
                _tplinkProtocol.SendCommand("{\"system\":{\"get_sysinfo\":{}}}", new object[0]);
            }

        }
 
        /// <summary>
        /// The protocol raises this after it adds outlets. This class sets IsReady only here and
        /// only to true, then raises IsReadyChanged with that value.
        /// </summary>
        private void TPLinkProtocol_OutletsChanged(object sender, EventArgs args)
        {
            PrintLog($"TPLinkProtocol_OutletsChanged");
            try
            {
                PrintLog($"IsReady = true");
                IsReady = true;
                PrintLog($"IsReadyChanged?.Invoke");
                IsReadyChanged?.Invoke(this, new ValueEventArgs<bool>(IsReady));
            }
            catch(Exception ex)
            {
                PrintLog("TPLinkProtocol_OutletsChanged exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The sender must be a TPLinkPowerBank, because its Id becomes the child id. For example,
        /// switching on an outlet with Id "abc" sends
        /// {"system":{"set_relay_state":{"state":1}},"context":{"child_ids":["abc"]}}. The doubled
        /// braces in the interpolated string produce single braces.
        /// </summary>
        public void PowerBank_IsOnChanged(object sender, ValueEventArgs<bool> args)
        {
            PrintLog("PowerBank_IsOnChanged value: {0}", args.Value);
            try
            {
                TPLinkPowerBank current = sender as TPLinkPowerBank;
                // The relay state is sent as a number, 1 for on and 0 for off.
                ushort onOff = (ushort)(args.Value ? 1 : 0);
                string cmd = $"{{\"system\":{{\"set_relay_state\":{{\"state\":{onOff}}}}},\"context\":{{\"child_ids\":[\"{current.Id}\"]}}}}";
                _tplinkProtocol.SendCommand(cmd, new object[0]);
            }
            catch (Exception ex)
            {
                PrintLog("TPLinkProtocol_OutletsChanged exception: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Power changes are only logged. No command is sent.
        /// </summary>
        public void PowerBank_EnergyConsumptionChanged(object sender, ValueEventArgs<double> args)
        {
            PrintLog("PowerBank_EnergyConsumptionChanged value: {0}", args.Value);
        }

        #endregion API Init

        #region Crestron.DeviceDrivers.API.Capabilities.Communications.IReadyIndicator

        public bool IsReady { get; set; }
        public event EventHandler<ValueEventArgs<bool>> IsReadyChanged;

		#endregion Crestron.DeviceDrivers.API.Capabilities.Communications.IReadyIndicator

        #region Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBankContainer

        public Crestron.DeviceDrivers.API.Capabilities.PowerManagement.PowerBankContainerFeatures SupportedFeatures
        {
            get 
            {
                PrintLog("EpcDriver.SupportedFeatures.Get");
                // None means the container advertises no optional features.
                return Crestron.DeviceDrivers.API.Capabilities.PowerManagement.PowerBankContainerFeatures.None;
            }
        }
  
		
		/// <summary>
		/// Returns an empty array until the protocol holds at least one outlet. Each call runs
		/// Initialize on every outlet and rebinds the IsOn and power handlers, removing them first
		/// so they are not doubled. Any exception also yields an empty array.
		/// </summary>
		public ImmutableArray<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank> GetPowerBanks()
        {
            PrintLog("EpcDriver.GetPowerBanks");
            if (_tplinkProtocol == null
                || _tplinkProtocol.Outlets == null
                || _tplinkProtocol.Outlets.Length == 0)
            {
                PrintLog("nullnes all round");
                return ImmutableArray<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank>.Empty;
            }

            try
            {
                List<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank> powerBanks = new List<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank>();

                foreach (TPLinkPowerBank outlet in _tplinkProtocol.Outlets)
                {
                    outlet.Initialize();
                    outlet.IsOnChanged -= PowerBank_IsOnChanged;
                    outlet.IsOnChanged += PowerBank_IsOnChanged;
                    outlet.PowerChanged -= PowerBank_EnergyConsumptionChanged;
                    outlet.PowerChanged += PowerBank_EnergyConsumptionChanged;                

                    powerBanks.Add(outlet);
                }

                return ImmutableArray.Create<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank>(powerBanks);
            }
            catch (Exception ex)
            {
                PrintLog("GetPowerBanks Exception: {0}", ex.Message);
                return ImmutableArray<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank>.Empty;
            }
        }


        public event EventHandler<Crestron.DeviceDrivers.API.Capabilities.Events.CollectionChangedEventArgs<Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBank>> PowerBanksCollectionChanged;

        public ImmutableArray<uint> PowerOnSequence
        {
            get
            {
                PrintLog("EpcDriver.PowerOnSequence.Get");
                return ImmutableArray<uint>.Empty;
            }
        }

        public void SetPowerOnSequence(IEnumerable<uint> sequence)
        {
            PrintLog("EpcDriver.SetPowerOnSequence");
        }

        public event EventHandler<ValueEventArgs<ImmutableArray<uint>>> PowerOnSequenceChanged;


		#endregion Crestron.DeviceDrivers.API.Capabilities.PowerManagement.IPowerBankContainer

		#region Crestron.DeviceDrivers.API.Capabilities.Errors.IErrorIndicator

		public ImmutableArray<DeviceErrorCode> ErrorCodes { get; private set; }

		public event EventHandler<ValueEventArgs<ImmutableArray<DeviceErrorCode>>> ErrorCodesChanged;

		/// <summary>
		/// An error already in ErrorCodes is ignored. Otherwise a new immutable array is built with
		/// the error appended, and ErrorCodesChanged is raised carrying that array.
		/// </summary>
		public void ReportError(DeviceErrorCode error)
		{
			PrintLog($"ReportError > msg={error.Message}");

			if (ErrorCodes != null && ErrorCodes.Contains(error))
				return;

			var tempList = new List<DeviceErrorCode>();

			if (ErrorCodes.Count > 0)
				tempList.AddRange(ErrorCodes);

			tempList.Add(error);

			ErrorCodes = ImmutableArray.Create(tempList.ToArray());

			ValueEventArgs<ImmutableArray<DeviceErrorCode>> args = new ValueEventArgs<ImmutableArray<DeviceErrorCode>>(ErrorCodes);
			ErrorCodesChanged?.Invoke(this, args);
		}

		public void ResolveError(DeviceErrorCode error)
		{
			PrintLog($"ResolveError > msg={error.Message}");

			// Does nothing unless the error is present. Otherwise it removes the first equal entry
			// and publishes the shortened array.
			if (ErrorCodes == null || ErrorCodes.Count == 0 || !ErrorCodes.Contains(error))
				return;

			var tempList = new List<DeviceErrorCode>();

			tempList.AddRange(ErrorCodes);
			tempList.Remove(error);

			ErrorCodes = ImmutableArray.Create(tempList.ToArray());

			ValueEventArgs<ImmutableArray<DeviceErrorCode>> args = new ValueEventArgs<ImmutableArray<DeviceErrorCode>>(ErrorCodes);
			ErrorCodesChanged?.Invoke(this, args);
		}

		#endregion Crestron.DeviceDrivers.API.Capabilities.Errors.IErrorIndicator

		#region Logging

		/// <summary>
		/// The message is passed through string.Format with args. A format failure, such as an
		/// unmatched brace, goes to ErrorLog instead of reaching the caller.
		/// </summary>
		private void PrintLog(string message, params object[] args)
        {
            try
            {
                var devname = "[" + VERSION + "] ";
                var msg = devname + string.Format(message, args);

                Log(msg);
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("PrintLog", ex);
            }
        }
		#endregion Logging
	}
}
