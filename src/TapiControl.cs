/*
 * Wraps a TAPI 3 session. initializetapi3 creates the TAPI object, copies its addresses into
 * addressList and hooks events to a callnotification instance, and every later method depends on
 * that having run. Outgoing calls use the address at index line, which registerOnLine sets.
 * Disconnect, transfer and conference act on callNotificationObj.currentIa, the last owned call
 * that reached the connected state, so they work only after such an event arrives. Methods report
 * outcomes as integer codes, with 0 for success, instead of throwing.
 */
using System;
using System.Collections.Generic;
using TAPI3Lib;


namespace pridarex
{
    public class TapiControl
    {
        /// <summary>
        /// Filled once by initializetapi3. Its indexes are the line numbers taken by
        /// registerOnLine, unregisterOnLine and makeCall.
        /// </summary>
        private List<ITAddress> addressList = new List<ITAddress>();
        public TAPIClass tapiObject;
        /// <summary>
        /// Holds the most recent outgoing call made by makeCall and is replaced on each call.
        /// </summary>
        ITBasicCallControl basicCallControl;
        public callnotification callNotificationObj;
        private uint lines;
        /// <summary>
        /// registerOnLine resizes this to the address count, keeping the tokens already held, so
        /// this size only matters before the first registration.
        /// </summary>
        private int[] registertoken = new int[1000];
        /// <summary>
        /// Index into addressList used by makeCall. It stays 0 until registerOnLine succeeds.
        /// </summary>
        int line;
        
       
        /// <summary>
        /// Starts TAPI, lists its addresses and routes its call notification, call state and call
        /// hub events to callNotificationObj.
        /// </summary>
        public void initializetapi3()
        {
            tapiObject = new TAPIClass();
            tapiObject.Initialize();
            addressList.AddRange(tapiObject.Addresses);
            lines = (uint)addressList.Count;
            callNotificationObj = new callnotification();
            tapiObject.ITTAPIEventNotification_Event += new ITTAPIEventNotification_EventEventHandler(callNotificationObj.Event);
            // The filter limits delivered events to these three kinds, which are the kinds
            // callnotification.Event handles.
            tapiObject.EventFilter = (int)(TAPI_EVENT.TE_CALLNOTIFICATION | TAPI_EVENT.TE_CALLSTATE | TAPI_EVENT.TE_CALLHUB);
        }

        public void status(string str)
        {
            Console.WriteLine(str);
            
        }
        /// <summary>
        /// Requires initializetapi3 to have run, since tapiObject is only created there.
        /// </summary>
        public void Dispose()
        {
            tapiObject.Shutdown();
            
        }
        /// <summary>
        /// Returns 1 for an empty number, 0 once the call has been created and asked to connect,
        /// and 2 if TAPI throws. The address is read before the try, so an empty address list
        /// throws to the caller instead of returning 2.
        /// </summary>
        public int makeCall(string phoneNumber,bool isIpCall)
        {
            ITAddress address = addressList[line];
            if (phoneNumber.Length > 0)
            {
                try
                {
                    if (!isIpCall)
                    {
                        // Connect(false) returns without waiting for the far end, so 0 means the
                        // call was placed. Its progress arrives later as call state events.
                        basicCallControl = address.CreateCall(phoneNumber, 1, 0x8);
                        basicCallControl.Connect(false);
                        return 0;
                    }
                    else
                    {
                        status("Step IP CALL");
                        // The IP branch differs only in the second CreateCall argument, which is
                        // 16 instead of 1.
                        basicCallControl = address.CreateCall(phoneNumber, 16, 0x8);
                        basicCallControl.Connect(false);
                        return 0;
                    }
                }
                catch (Exception er)
                {
                    return 2;
                }
                
               
            }
            else
            {
                return 1;
            }
           
        }
        /// <summary>
        /// Returns 0 after disconnecting an owned call, 3 when the stored call is not owned, and 1
        /// when no call is stored or TAPI throws.
        /// </summary>
        public int disconnecCurrentCall()
        {
            ITCallStateEvent activeCall = callNotificationObj.currentIa;
            if (activeCall != null)
            {
                try
                {
                    if (activeCall != null)
                    {
                        if (activeCall.Call.Privilege == CALL_PRIVILEGE.CP_OWNER)
                        {
                            ((ITBasicCallControl)activeCall.Call).Disconnect(DISCONNECT_CODE.DC_NORMAL);
                            activeCall.Call.ReleaseUserUserInfo();
                            return 0;
                        }
                        else
                        {
                            if (activeCall == null)
                                return 2;
                            else
                                return 3;
                        }

                    }
                }
                catch (Exception er)
                {
                    return 1;
                }
            }
            else
                return 1;
            return 2;

            
        }
        /// <summary>
        /// Creates a consultation call to phoneNumber on the active call's address and hands the
        /// active call over to it. Returns 0 on success, 2 when the active call is not owned, and 1
        /// on any exception, including when no call has been stored yet and activeCall is null.
        /// </summary>
        public int transferCall(string phoneNumber)
        {
            ITCallStateEvent activeCall = callNotificationObj.currentIa;
            try
            {
                if (activeCall.Call.Privilege == CALL_PRIVILEGE.CP_OWNER)
                {
                    ITBasicCallControl currentCall = ((ITBasicCallControl)activeCall.Call);
                    ITBasicCallControl newCall = activeCall.Call.Address.CreateCall(phoneNumber, 1, 0x10008);
                    currentCall.Transfer(newCall, false);
                    // Completes the transfer on the consultation call after Transfer has set it
                    // up.
                    newCall.Finish(FINISH_MODE.FM_ASTRANSFER);

                    return 0;
                }
                else
                {
                    return 2;
                }
            }
            catch(Exception er)
            {
                return 1;
            }

        }
        /// <summary>
        /// Follows the same steps and return codes as transferCall, but joins the new party with
        /// Conference and finishes with FM_ASCONFERENCE.
        /// </summary>
        public int addToConferenceCall(string phoneNumber)
        {
            ITCallStateEvent activeCall = callNotificationObj.currentIa;
            try
            {
                if (activeCall.Call.Privilege == CALL_PRIVILEGE.CP_OWNER)
                {
                    ITBasicCallControl currentCall = ((ITBasicCallControl)activeCall.Call);
                    ITBasicCallControl newCall = activeCall.Call.Address.CreateCall(phoneNumber, 1, 0x10008);
                    currentCall.Conference(newCall, false);
                    newCall.Finish(FINISH_MODE.FM_ASCONFERENCE);
                    return 0;
                }
                else
                {
                    return 2;
                }
            }
            catch (Exception er)
            {
                return 1;
            }

        }
        /// <summary>
        /// Returns the caller number of the last offered call or the dialed number of the last
        /// outgoing one, whichever event came last. It is null before either event.
        /// </summary>
        public string getLastCaller()
        {
            return callNotificationObj.callerid;
        }
        /// <summary>
        /// Several lines can be registered at once, but only the last successful one becomes the
        /// line used by makeCall.
        /// </summary>
        public int registerOnLine(int lineNumber)
        {
            try
            {
                // Resizing keeps the tokens of lines registered before, so each can be
                // unregistered. A lineNumber outside addressList throws and yields 1.
                Array.Resize(ref registertoken, addressList.Count);
                // The token is stored at the line's index so unregisterOnLine can pass it back to
                // TAPI.
                registertoken[lineNumber] = tapiObject.RegisterCallNotifications(addressList[lineNumber], true, true, 8, 1);
                // Set only after the registration succeeds, so a failure leaves the previous line
                // selected.
                line = lineNumber;
                return 0;

            }
            catch (Exception er)
            {
                return 1;
            }
        }
        /// <summary>
        /// Unregisters the stored token of lineNumber.
        /// </summary>
        public int unregisterOnLine(int lineNumber)
        {
            // A lineNumber outside registertoken, or a failure in TAPI, yields 1.
            try
            {
                tapiObject.UnregisterNotifications(registertoken[lineNumber]);
                return 0;
            }
            catch(Exception er)
            {
                return 1;
            }
        }
        /// <summary>
        /// Returns the live list rather than a copy, so changes made by the caller alter the
        /// addresses this class indexes.
        /// </summary>
        public List<ITAddress> getLineList()
        {
            return addressList;
        }
        /// <summary>
        /// Joins the address names with semicolons. For example, two addresses named A and B give
        /// "A;B", and an empty list gives an empty string. The position of each name matches the
        /// lineNumber expected by registerOnLine.
        /// </summary>
        public string getLineListStr()
        {
            string str = "";
           foreach (ITAddress tmpAddress in addressList)
            {
                if (str == "")
                {
                    str = tmpAddress.AddressName;
                }
                else
                {
                    str = str + ";" + tmpAddress.AddressName;
                }
            }
            return str;
        }
    }
}
