// A plain stand-in for Windows' TAPI 3 COM library, which can't be had here. It plays the
// telephony service, its lines and the far ends of calls, synchronously on the caller's thread,
// with only the members that pridarex calls. The host names the lines in TAPIClass.LineNames and
// plays a caller calling in with TAPIClass.CallIn, which is not TAPI's own.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TAPI3Lib
{
    /// <summary>
    /// Calls move through their states by raising TE_CALLSTATE events through TAPIClass.Raise,
    /// which passes an event on only between Initialize and Shutdown and only when its bit is set
    /// in EventFilter. A consultation call made by Transfer or Conference remembers its primary
    /// call until Finish either disconnects both or raises TE_CALLHUB.
    /// </summary>
    public enum TAPI_EVENT { TE_CALLNOTIFICATION = 0x4, TE_CALLSTATE = 0x8, TE_CALLHUB = 0x20 }
    public enum CALL_STATE { CS_IDLE = 0, CS_INPROGRESS = 1, CS_CONNECTED = 2, CS_DISCONNECTED = 3, CS_OFFERING = 4 }
    public enum CALL_PRIVILEGE { CP_OWNER, CP_MONITOR }
    public enum DISCONNECT_CODE { DC_NORMAL }
    public enum FINISH_MODE { FM_ASTRANSFER, FM_ASCONFERENCE }
    public enum CALLINFO_STRING { CIS_CALLERIDNUMBER, CIS_CALLEDIDNUMBER, CIS_CONNECTEDIDNUMBER }

    public delegate void ITTAPIEventNotification_EventEventHandler(TAPI_EVENT TapiEvent, object pEvent);

    public interface ITTAPIEventNotification
    {
        void Event(TAPI_EVENT TapiEvent, object pEvent);
    }
    public interface ITAddress
    {
        string AddressName { get; }
        ITBasicCallControl CreateCall(string pDestAddress, int lAddressType, int lMediaTypes);
    }
    public interface ITBasicCallControl
    {
        void Connect(bool fSync);
        void Disconnect(DISCONNECT_CODE code);
        void Transfer(ITBasicCallControl pCall, bool fSync);
        void Conference(ITBasicCallControl pCall, bool fSync);
        void Finish(FINISH_MODE finishMode);
    }
    public interface ITCallInfo
    {
        CALL_PRIVILEGE Privilege { get; }
        ITAddress Address { get; }
        string get_CallInfoString(CALLINFO_STRING CallInfoString);
        void ReleaseUserUserInfo();
    }
    public interface ITCallStateEvent
    {
        ITCallInfo Call { get; }
        CALL_STATE State { get; }
    }
    public interface ITCallNotificationEvent
    {
        ITCallInfo Call { get; }
    }

    public class TAPIClass
    {
        /// <summary>
        /// The names of the host's lines; Initialize turns each into an address.
        /// </summary>
        public static string[] LineNames = new string[0];
        public event ITTAPIEventNotification_EventEventHandler ITTAPIEventNotification_Event;
        public int EventFilter { get; set; }
        public ITAddress[] Addresses { get; private set; } = new ITAddress[0];
        private Dictionary<int, (ITAddress address, bool owner)> registrations = new Dictionary<int, (ITAddress, bool)>();
        private int nextToken = 1;
        private bool running;

        public void Initialize()
        {
            Addresses = LineNames.Select(name => (ITAddress)new Address(this, name)).ToArray();
            running = true;
        }
        public void Shutdown()
        {
            running = false;
        }
        /// <summary>
        /// The monitor flag, media types and callback instance are ignored here; only the owner
        /// flag is kept, and CallIn uses it to set the call's privilege.
        /// </summary>
        public int RegisterCallNotifications(ITAddress pAddress, bool fMonitor, bool fOwner, int lMediaTypes, int lCallbackInstance)
        {
            registrations[nextToken] = (pAddress, fOwner);
            return nextToken++;
        }
        public void UnregisterNotifications(int ulRegister)
        {
            if (!registrations.Remove(ulRegister))
                throw new ArgumentException("No registration " + ulRegister);
        }
        /// <summary>
        /// Plays the far end calling in on a line. Only a registered line hears of it.
        /// </summary>
        public void CallIn(int line, string callerNumber)
        {
            var held = registrations.Values.Where(r => r.address == Addresses[line]).ToList();
            if (held.Count == 0)
                return;
            Call call = new Call(this, Addresses[line], callerNumber, 1, true);
            call.Privilege = held.Any(r => r.owner) ? CALL_PRIVILEGE.CP_OWNER : CALL_PRIVILEGE.CP_MONITOR;
            Raise(TAPI_EVENT.TE_CALLNOTIFICATION, new CallEvent(call, CALL_STATE.CS_IDLE));
            call.SetState(CALL_STATE.CS_OFFERING);
        }
        internal void Raise(TAPI_EVENT te, object pEvent)
        {
            if (running && (EventFilter & (int)te) != 0 && ITTAPIEventNotification_Event != null)
                ITTAPIEventNotification_Event(te, pEvent);
        }
    }

    class Address : ITAddress
    {
        private TAPIClass tapi;
        public string AddressName { get; }

        public Address(TAPIClass tapi, string name)
        {
            this.tapi = tapi;
            AddressName = name;
        }
        public ITBasicCallControl CreateCall(string pDestAddress, int lAddressType, int lMediaTypes)
        {
            return new Call(tapi, this, pDestAddress, lAddressType, false);
        }
    }

    class CallEvent : ITCallStateEvent, ITCallNotificationEvent
    {
        public ITCallInfo Call { get; }
        public CALL_STATE State { get; }

        public CallEvent(ITCallInfo call, CALL_STATE state)
        {
            Call = call;
            State = state;
        }
    }

    class Call : ITBasicCallControl, ITCallInfo
    {
        private TAPIClass tapi;
        private string number;
        private int addressType;
        private bool incoming;
        private CALL_STATE state = CALL_STATE.CS_IDLE;
        private Call consultedBy;
        public CALL_PRIVILEGE Privilege { get; set; } = CALL_PRIVILEGE.CP_OWNER;
        public ITAddress Address { get; }

        public Call(TAPIClass tapi, ITAddress address, string number, int addressType, bool incoming)
        {
            this.tapi = tapi;
            Address = address;
            this.number = number;
            this.addressType = addressType;
            this.incoming = incoming;
        }
        internal void SetState(CALL_STATE newState)
        {
            state = newState;
            tapi.Raise(TAPI_EVENT.TE_CALLSTATE, new CallEvent(this, newState));
        }
        private void RequireConnected()
        {
            if (state != CALL_STATE.CS_CONNECTED)
                throw new InvalidOperationException("The call is not connected");
        }
        /// <summary>
        /// fSync is ignored in this stub: the call always reaches CS_CONNECTED before Connect
        /// returns, whereas TAPI's asynchronous Connect returns at once and reports the states
        /// later.
        /// </summary>
        public void Connect(bool fSync)
        {
            // Type 1 is a phone number, 16 an IP address or host name.
            bool dialable = addressType == 16
                ? Uri.CheckHostName(number) != UriHostNameType.Unknown
                : addressType == 1 && number.Any(char.IsDigit) && number.All(c => char.IsDigit(c) || "*#+,!@$PTWptw ()-".Contains(c));
            if (!dialable)
                throw new ArgumentException("Cannot dial " + number);
            SetState(CALL_STATE.CS_INPROGRESS);
            SetState(CALL_STATE.CS_CONNECTED);
        }
        public void Disconnect(DISCONNECT_CODE code)
        {
            RequireConnected();
            SetState(CALL_STATE.CS_DISCONNECTED);
        }
        public void Transfer(ITBasicCallControl pCall, bool fSync)
        {
            Consult((Call)pCall);
        }
        public void Conference(ITBasicCallControl pCall, bool fSync)
        {
            Consult((Call)pCall);
        }
        private void Consult(Call consultation)
        {
            RequireConnected();
            consultation.Connect(false);
            consultation.consultedBy = this;
        }
        public void Finish(FINISH_MODE finishMode)
        {
            Call primary = consultedBy;
            if (primary == null)
                throw new InvalidOperationException("No call to finish with");
            consultedBy = null;
            if (finishMode == FINISH_MODE.FM_ASTRANSFER)
            {
                primary.SetState(CALL_STATE.CS_DISCONNECTED);
                SetState(CALL_STATE.CS_DISCONNECTED);
            }
            else
            {
                tapi.Raise(TAPI_EVENT.TE_CALLHUB, new CallEvent(this, state));
            }
        }
        public string get_CallInfoString(CALLINFO_STRING CallInfoString)
        {
            bool known = CallInfoString == CALLINFO_STRING.CIS_CALLERIDNUMBER ? incoming
                : CallInfoString == CALLINFO_STRING.CIS_CALLEDIDNUMBER ? !incoming
                : state == CALL_STATE.CS_CONNECTED;
            return known ? number : "";
        }
        /// <summary>
        /// Does nothing in this stub, while TAPI's method frees the call's user-user information
        /// buffer.
        /// </summary>
        public void ReleaseUserUserInfo()
        {
        }
    }
}
