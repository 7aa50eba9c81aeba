/*
 * Static entry points that forward each call to one shared TapiControl, which initializetapi3
 * creates. Calling any other forwarding method first throws a NullReferenceException.
 * setExternalListener stores an unmanaged callback that callnotification invokes for each reported
 * event.
 */
using System;

namespace pridarex
{
    public class UnmanagedExportsList
    {
        /// <summary>
        /// Replaced with a new instance each time initializetapi3 runs.
        /// </summary>
        public static TapiControl Instance;
        public static void initializetapi3()
        {
            UnmanagedExportsList.Instance = new TapiControl();
            Instance.initializetapi3();
        }
         public static void status(string str)
        {
            Instance.status(str);
        }
        public static void Dispose()
        {
            Instance.Dispose();
        }
        public static int makeCall(string phoneNumber, bool isIpCall)
        {
            return Instance.makeCall(phoneNumber, isIpCall);
        }
        public static int disconnecCurrentCall()
        {
            return Instance.disconnecCurrentCall();
        }

        public static int transferCall(string phoneNumber)
        {
            return Instance.transferCall(phoneNumber);
        }
        public static int addToConferenceCall(string phoneNumber)
        {
            return Instance.addToConferenceCall(phoneNumber);
        }
        public static string getLastCaller()
        {
            return Instance.getLastCaller();
        }
        public static int registerOnLine(int lineNumber)
        {

            return Instance.registerOnLine(lineNumber);
        }

        public static int unregisterOnLine(int lineNumber)
        {
            return Instance.unregisterOnLine(lineNumber);
        }
        public static string getLineListStr()
        {
            return Instance.getLineListStr();

        }
        /// <summary>
        /// Function pointer to a stdcall callback that takes the event type, the call state and a
        /// message. IntPtr.Zero means no listener, and callnotification skips the callback in that
        /// case.
        /// </summary>
        public static  IntPtr pExternalListener = IntPtr.Zero;

        public static void setExternalListener(IntPtr listener)
        {
            pExternalListener = listener;
        }

    }
}
