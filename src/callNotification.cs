/*
 * Receives TAPI events, reads the relevant caller or called number, and reports each handled event
 * through the Feedback event and, when set, the unmanaged listener in UnmanagedExportsList. For
 * calls that reach the connected state with owner privilege, it keeps the event in currentIa,
 * which TapiControl uses to disconnect, transfer or conference. ProgramStateArgs carries the event
 * type, call state and message to managed subscribers.
 */
using System;
using System.Runtime.InteropServices;
using TAPI3Lib;

namespace pridarex
{
    public class callnotification : ITTAPIEventNotification
    {
        public delegate void listshow(string str);
        public listshow addtolist;
        /// <summary>
        /// Its signature must match the unmanaged callback stored in pExternalListener: stdcall,
        /// with the event type and call state passed as int, then the message.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int raiseFeedbackExternal(int p, int cs, string msg);
        /// <summary>
        /// Set to the caller's number when a call is offered and to the called number when a call
        /// is in progress. TapiControl.getLastCaller reads it.
        /// </summary>
        public string callerid;
        /// <summary>
        /// Only replaced when an owned call connects and not cleared on disconnect, so it keeps
        /// pointing at the last such call.
        /// </summary>
        public ITCallStateEvent currentIa;
        /// <summary>
        /// Dispatches on the event kind and casts eobj to the interface that matches it. Event
        /// kinds and call states outside these cases are ignored.
        /// </summary>
        public void Event(TAPI_EVENT te, object eobj)
        {
            switch (te)
            {
                case TAPI_EVENT.TE_CALLNOTIFICATION:
                    // Received an event about a new call.
                    ITCallNotificationEvent notify = (ITCallNotificationEvent)eobj;
                    try
                    {
                        Console.WriteLine(notify.Call.get_CallInfoString(CALLINFO_STRING.CIS_CONNECTEDIDNUMBER));
                        // Reported with CS_IDLE as the state. Errors reading the number are
                        // swallowed, and no feedback is raised in that case.
                        RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_IDLE, notify.Call.get_CallInfoString(CALLINFO_STRING.CIS_CONNECTEDIDNUMBER));
                    }                 
                    catch(Exception er)
                    {
                        
                    }
                    break;

                case TAPI_EVENT.TE_CALLSTATE:
                    ITCallStateEvent callStateEvent = (ITCallStateEvent)eobj;
                    ITCallInfo call = callStateEvent.Call;
                    switch (callStateEvent.State)
                    {
                        case TAPI3Lib.CALL_STATE.CS_OFFERING:
                            // Incoming call.
                            try
                            {
                                callerid = call.get_CallInfoString(CALLINFO_STRING.CIS_CALLERIDNUMBER);
                                Console.WriteLine(callerid.ToString());
                                RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_OFFERING, callerid.ToString());
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                            break;

                        case TAPI3Lib.CALL_STATE.CS_INPROGRESS:
                            // Dial event (called party) only fires if originator is TAPI.
                            try
                            {
                                callerid = call.get_CallInfoString(CALLINFO_STRING.CIS_CALLEDIDNUMBER);
                                Console.WriteLine("Dialing" + callerid.ToString());
                                RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_INPROGRESS, callerid.ToString());
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                            break;

                        case TAPI3Lib.CALL_STATE.CS_CONNECTED:
                            Console.WriteLine("CONNECTED AS: " + call.Privilege.ToString());
                            // Calls seen only as monitor are logged and reported, but they never
                            // become the target of disconnect, transfer or conference.
                            if(call.Privilege == CALL_PRIVILEGE.CP_OWNER)
                            {
                                this.currentIa = callStateEvent;
                            }
                            Console.WriteLine("Connected");
                            RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_CONNECTED, "CONNECTED AS: " + call.Privilege.ToString());
                            break;

                        case TAPI3Lib.CALL_STATE.CS_DISCONNECTED:
                            Console.WriteLine("Disconnected");
                            RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_DISCONNECTED, "Disconnected");
                            break;
                    }
                break;

                case TAPI_EVENT.TE_CALLHUB:
                    // Reports only that a call hub event arrived, with CS_IDLE as the state.
                    RaiseFeedback(te, TAPI3Lib.CALL_STATE.CS_IDLE, "CallHub event occured");
                    break;
            }
        }

    /// <summary>
    /// Raised with a null sender for every reported event.
    /// </summary>
    public event EventHandler<ProgramStateArgs> Feedback;

    /// <summary>
    /// Copying Feedback to a local first means a handler removed between the check and the call
    /// cannot cause a null invocation. The unmanaged callback also needs
    /// UnmanagedExportsList.Instance to be set, and the pointer is converted to a delegate on every
    /// call.
    /// </summary>
    void RaiseFeedback(TAPI_EVENT p, CALL_STATE cs, string msg)
    {
        EventHandler<ProgramStateArgs> handler = Feedback;
        if(handler != null)
        {
            handler(null, new ProgramStateArgs(p, cs, msg));
        }
        if (UnmanagedExportsList.Instance != null && UnmanagedExportsList.pExternalListener != IntPtr.Zero)
        {
            raiseFeedbackExternal e =
                (raiseFeedbackExternal)Marshal.GetDelegateForFunctionPointer(UnmanagedExportsList.pExternalListener, typeof(raiseFeedbackExternal));
            e((int)p, (int)cs, msg);
        }
    }
    }
    /// <summary>
    /// Plain carrier of the values passed to RaiseFeedback.
    /// </summary>
    public class ProgramStateArgs: EventArgs
    {
        private TAPI_EVENT eventType;
        private CALL_STATE state;
        private string message;

        public ProgramStateArgs(TAPI_EVENT tapiEvent, CALL_STATE callState, string msg)
        {
            eventType = tapiEvent;
            state = callState;
            message = msg;
        }
        public TAPI_EVENT tapiEvent
        {
            get
            {
                return eventType;
            }
            set
            {
                eventType = value;
            }
        }

        public CALL_STATE callState
        {
            get
            {
                return state;
            }
            set
            {
                state = value;
            }
        }
        public string stateMessage
        {
            get
            {
                return message;
            }
            set
            {
                message = value;
            }
        }

    }



}
