/*
 * Sits between the transport and the driver: it sends JSON command strings through the transport,
 * parses the replies and keeps the outlets it has discovered. A reply's system.get_sysinfo object
 * either holds a children array, handled one child at a time, or describes a single relay. Outlets
 * whose ids are not yet in outletList are created, published through Outlets and announced by
 * OutletsChanged, while known outlets have IsOn brought into line by On or Off. The protocol
 * relays connection changes as IsConnectedChanged and string user attributes as AttribUpdate. The
 * numeric user attribute sets the poll interval in seconds and restarts the get_sysinfo poll
 * timer.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.API.Collections;
using Crestron.DeviceDrivers.API.Capabilities.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Crestron.RAD.Common;

namespace Telmero.TPLink.PowerController
{
    public class TPLinkProtocol : ABaseDriverProtocol
    {
        #region Public Events

        public delegate void AttribRequestEventHandler(object sender, AttribEventArgs args);
        public event AttribRequestEventHandler AttribUpdate;

        public event EventHandler<ValueEventArgs<bool>> IsConnectedChanged;

        public event EventHandler OutletsChanged;

        #endregion Public Events

        #region Public Properties

        /// <summary>
        /// Replaced wholesale whenever outlets are added, and never changed in place.
        /// </summary>
        public ImmutableArray<TPLinkPowerBank> Outlets { get; private set; }

        /// <summary>
        /// Ids of the outlets already seen. Membership here, not in Outlets, decides whether an
        /// outlet in a reply counts as new.
        /// </summary>
        public readonly List<string> outletList;

        #endregion Public Properties

        #region Private Fields
        
        private CTimer _pollTimer;
        private int _pollInterval;
        /// <summary>
        /// Set by StopTimer and never cleared in this class. Once it is set, each later tick stops
        /// the timer instead of polling, even after StartTimer.
        /// </summary>
        private bool _stopTimer;


        #endregion Private Fields

        #region Constructors

        public TPLinkProtocol(ISerialTransport transport, byte id)
            : base(transport, id)
        {
            // The default interval is 60000 ms. The constructor does not start the timer; only
            // StartTimer does.
            this._pollInterval = 60000;
            this._stopTimer = false;

            outletList = new List<string>();
            Outlets = ImmutableArray<TPLinkPowerBank>.Empty;
        }

        #endregion Constructors

        public void Initialize(BaseRootObject driverData)
        {
            PrintLog($"Protocol > Initialize");
            this.DriverData = driverData;
        }

        public void StartTimer()
        {
            PrintLog($"Protocol > StartTimer");
            try
            {
                if (_pollTimer == null)
                {
                    // On the first call, due time and period are both the interval, so the first
                    // poll comes one interval after the start.
                    _pollTimer = new CTimer(TimerCallback, null, _pollInterval, _pollInterval);
                }
                else
                {
                    // Later calls, such as a new interval from SetUserAttribute, reuse the timer
                    // with the current interval.
                    _pollTimer.Reset(_pollInterval, _pollInterval);
                }

            }
            catch (Exception ex)
            {
                ErrorLog.Exception("Protocol > StartTimer > Ex:", ex);
            }

        }

        public void StopTimer()
        {
            PrintLog($"Protocol > StopTimer");
            _stopTimer = true;
            if(_pollTimer != null)
            {
                _pollTimer.Stop();
            }
        }

        private void TimerCallback(object o)
        {
            if(_stopTimer){
                _pollTimer?.Stop();
                return;
            }
            // This is the same request that is sent when the connection comes up.
            SendCommand("{\"system\":{\"get_sysinfo\":{}}}", new object[0]);
        }

        public void SendCommand(string command, object[] args)
        {
            PrintLog("Protocol > SendCommand: {0}", command);
            if (Transport == null)
            {
                PrintLog($"Protocol > SendCommand > Transport is null");
                return;
            }
            Transport.SendMethod(command, args);
        }


        //Event from ISerialTransport
        protected override void ConnectionChangedEvent(bool connection)
        {
            PrintLog(string.Format("ConnectionChangedEvent: {0}", connection));

            // IsConnected is updated before the event, so handlers that read it see the new state.
            IsConnected = connection;
            IsConnectedChanged?.Invoke(this, new ValueEventArgs<bool>(connection));
        }

        //Event from ISerialTransport
        public override void DataHandler(string rx)
        {
            PrintLog("RX: {0}", rx);

            try
            {
                // A parse failure, or a "system" or "get_sysinfo" value that is not an object,
                // throws inside this try block. The exception is logged and the reply is dropped.
                Newtonsoft.Json.Linq.JObject jsonObject = Newtonsoft.Json.Linq.JObject.Parse(rx);
                Newtonsoft.Json.Linq.JToken systemToken;

                if (!jsonObject.TryGetValue("system", out systemToken))
                {
                    PrintLog($"DataHandler > No system");
                    return;
                }

                Newtonsoft.Json.Linq.JToken get_sysinfoToken;
                if (!(systemToken as Newtonsoft.Json.Linq.JObject).TryGetValue("get_sysinfo", out get_sysinfoToken))
                {
                    PrintLog($"DataHandler > No get_sysinfo");
                    return;
                }
                Newtonsoft.Json.Linq.JObject get_sysinfo_object = get_sysinfoToken as Newtonsoft.Json.Linq.JObject;

                //"children":[{"id":"<id>","state":0,"alias":"Socket 1"},{"id":"<id>","state":0,"alias":"Socket 2"}]
                Newtonsoft.Json.Linq.JToken childrenToken;
                // The presence of "children" selects the multi-outlet path. Without it,
                // get_sysinfo itself is read as one outlet.
                if (get_sysinfo_object.TryGetValue("children", out childrenToken))
                {
                    Newtonsoft.Json.Linq.JArray children_array = childrenToken as Newtonsoft.Json.Linq.JArray;
                    ProcessMultipleOutlets(children_array);
                }
                else
                {
                    //"deviceId":"<id>","relay_state":0,"alias":"<alias>"
                    ProcessSingleOutlet(get_sysinfo_object);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("DataHandler > Ex:", ex);
            }
        }

        /// <summary>
        /// A missing field falls back to an empty id, state 0 or an empty alias.
        /// </summary>
        public void ProcessSingleOutlet(Newtonsoft.Json.Linq.JObject get_sysinfo_object)
        {
            PrintLog($"Protocol > ProcessSingleOutlet");
            string single_id = "";
            if (get_sysinfo_object.TryGetValue("deviceId", out Newtonsoft.Json.Linq.JToken deviceIdToken))
            {
                single_id = deviceIdToken.Value<string>();
            }

            int single_state = 0;
            if (get_sysinfo_object.TryGetValue("relay_state", out Newtonsoft.Json.Linq.JToken relay_stateToken))
            {
                single_state = relay_stateToken.Value<Int32>();
            }

            string single_alias = "";
            if (get_sysinfo_object.TryGetValue("alias", out Newtonsoft.Json.Linq.JToken relay_aliasToken))
            {
                single_alias = relay_aliasToken.Value<string>();
            }

            PrintLog("id: {0} state: {1} alias: {2}", single_id, single_state, single_alias);

            List<TPLinkPowerBank> newList = new List<TPLinkPowerBank>();
            bool listChanged = false;

            // A known id only has its on state synchronised; nothing is added and OutletsChanged
            // is not raised.
            if (outletList.Contains(single_id))
            {
                //existing outlet changed
                TPLinkPowerBank outlet = Outlets.FirstOrDefault(x => x.Id == single_id);
                if (outlet == null)
                {
                    PrintLog($"Protocol > ProcessSingleOutlet > outlet is null");
                    return;

                }

                // On or Off is called only when the states differ. For example, IsOn true with
                // relay_state 0 calls Off.
                if ((outlet.IsOn ? 1 : 0) != single_state)
                {
                    if (single_state == 1)
                    {
                        outlet.On();
                    }
                    else
                    {
                        outlet.Off();
                    }
                }
            }
            else
            {
                outletList.Add(single_id);
                // A new single outlet is number 1. It starts on only when relay_state is exactly
                // 1, and any other value counts as off.
                newList.Add(new TPLinkPowerBank(1, single_alias, (single_state == 1), single_id, true));
                listChanged = true;
               
            }

            if (listChanged == true)
            {
                // Outlets becomes just this new outlet.
                Outlets = ImmutableArray.Create(newList);
                OutletsChanged?.Invoke(this, new EventArgs());
            }

        }

        /// <summary>
        /// outletNumber advances for every child, so each outlet's number is its 1-based position
        /// in this reply. For example, the third child gets 3 whether it is new or already known.
        /// </summary>
        public void ProcessMultipleOutlets(Newtonsoft.Json.Linq.JArray children_array)
        {           
            PrintLog($"Protocol > ProcessMultipleOutlets");             

            List<TPLinkPowerBank> newList = new List<TPLinkPowerBank>();

            uint outletNumber = 1;
            bool listChanged = false;

            foreach (Newtonsoft.Json.Linq.JToken child in children_array)
            {
                Newtonsoft.Json.Linq.JObject outlet = child as Newtonsoft.Json.Linq.JObject;
                
                string multi_id = "";
                if (outlet.TryGetValue("id", out Newtonsoft.Json.Linq.JToken idToken))
                {
                    multi_id = idToken.Value<string>();
                }

                int multi_state = 0;
                if (outlet.TryGetValue("state", out Newtonsoft.Json.Linq.JToken stateToken))
                {
                    multi_state = stateToken.Value<Int32>();
                }

                string multi_alias = "";
                if (outlet.TryGetValue("alias", out Newtonsoft.Json.Linq.JToken aliasToken))
                {
                    multi_alias = aliasToken.Value<string>();
                }

                // The raw tokens are logged, so a missing field prints as empty.
                PrintLog("id: {0} state: {1} alias: {2}", idToken, stateToken, aliasToken);

                if (outletList.Contains(multi_id))
                {
                    //existing outlet changed
                    TPLinkPowerBank exOutlet = Outlets.FirstOrDefault(x => x.Id == multi_id);
                    if (exOutlet == null)
                    {
                        PrintLog($"Protocol > ProcessSingleOutlet > outlet is null");
                        // Skips only this child, keeping its number, so the children added in this
                        // pass still reach Outlets.
                        ++outletNumber;
                        continue;

                    }

                    // As in the single-outlet case, the state is driven only on a mismatch, and a
                    // state other than 1 means off.
                    if ((exOutlet.IsOn ? 1 : 0) != multi_state)
                    {
                        if (multi_state == 1)
                        {
                            exOutlet.On();
                        }
                        else
                        {
                            exOutlet.Off();
                        }
                    }
                }
                else
                {
                    outletList.Add(multi_id);
                    // A new child gets its position number, and it starts on only when its state
                    // is exactly 1.
                    newList.Add(new TPLinkPowerBank(outletNumber, multi_alias, (multi_state == 1), multi_id, true));
                    
                    listChanged = true;
                }
                ++outletNumber;
            }

            if (listChanged == true)
            {
                // The children added in this pass join the outlets found in earlier replies.
                Outlets = ImmutableArray.Create(Outlets.Concat(newList).ToList());
                OutletsChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// The timer and the outlets are cleaned up in separate try blocks, so a failure while
        /// stopping the timer still lets the outlets be disposed.
        /// </summary>
        public override void Dispose()
        {
            PrintLog($"Protocol > Dispose");

            try
            {
                _pollTimer?.Stop();
                _pollTimer?.Dispose();
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("Timer Dispose > Ex:", ex);
            }

            try
            {
                foreach (TPLinkPowerBank outlet in Outlets)
                {
                    outlet?.Dispose();
                }

                // Clearing the ids makes every outlet count as new in any later reply.
                outletList.Clear();

                base.Dispose();
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("Outlets Dispose > Ex:", ex);
            }
        }

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            PrintLog("Protocol > SetUserAttribute id: {0} value: {1}", attributeId, attributeValue);
            // The driver handles this event and acts only on the "licence" attribute.
            AttribUpdate?.Invoke(this, new AttribEventArgs(attributeId, attributeValue));
        }

        public override void SetUserAttribute(string attributeId, ushort attributeValue)
        {
            PrintLog("Protocol > SetUserAttribute id: {0} value: {1}", attributeId, attributeValue);
            // Zero is ignored. The value is in seconds, so 30 becomes 30000 ms, and the ushort
            // maximum of 65535 gives 65535000, which fits in an int.
            if (attributeValue > 0)
            {
                _pollInterval = attributeValue * 1000;
                StartTimer();
            }
        }

        /// <summary>
        /// Only logs what it receives. Parsing is done in DataHandler.
        /// </summary>
        protected override void ChooseDeconstructMethod(ValidatedRxData validatedData)
        {
            PrintLog($"Protocol > ChooseDeconstructMethod");
            if (validatedData == null)
            {
                PrintLog($"validatedData == null");
                return;
            }
            if (validatedData.Data == null)
            {
                PrintLog($"validatedData.Data == null");
                return;
            }

            PrintLog("validatedData: ({0}) {1}", validatedData.Data.Length, validatedData.Data);
        }


        #region Logging

        #region Console Logging
        /// <summary>
        /// Matches the driver's PrintLog and uses the driver's VERSION as the prefix. A format
        /// failure goes to ErrorLog instead of reaching the caller.
        /// </summary>
        private void PrintLog(string message, params object[] args)
        {
            try
            {
                var devname = "[" + TPLinkEpcDriver.VERSION + "] ";
                var msg = devname + string.Format(message, args);

                Log(msg);
            }
            catch (Exception ex)
            {
                ErrorLog.Exception("PrintLog", ex);
            }
        }

        #endregion Console Logging

        #endregion Logging
    }
}
