/*
 * The tests drive UnmanagedExportsList's exports against the TAPI stub and check both their return
 * codes and the feedback the callnotification object raises. Start points the stub at a set of
 * lines, initializes and hooks the managed Feedback event, which appends every event to the events
 * list. The tests then read that list whole, or filtered down to call states, to check which
 * events arrived and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using pridarex;
using TAPI3Lib;
using Xunit;

namespace pridarex.Tests
{
    // One class, so that the tests, which share UnmanagedExportsList's static instance, run in turn.
    public class TapiTests
    {
        /// <summary>
        /// The list is per test, since xUnit builds a new class instance for each one, so every
        /// test starts with no events.
        /// </summary>
        private List<(TAPI_EVENT tapiEvent, CALL_STATE callState, string message)> events = new List<(TAPI_EVENT, CALL_STATE, string)>();

        /// <summary>
        /// Start turns off any native listener an earlier test left set, so only the managed
        /// Feedback handler below records events unless a test sets one again.
        /// </summary>
        private void Start(params string[] lineNames)
        {
            // Must precede initializetapi3, because the stub's Initialize reads LineNames when it
            // builds the addresses.
            TAPIClass.LineNames = lineNames;
            UnmanagedExportsList.initializetapi3();
            UnmanagedExportsList.setExternalListener(IntPtr.Zero);
            UnmanagedExportsList.Instance.callNotificationObj.Feedback += (sender, e) => events.Add((e.tapiEvent, e.callState, e.stateMessage));
        }

        private void CallIn(string callerNumber)
        {
            UnmanagedExportsList.Instance.tapiObject.CallIn(0, callerNumber);
        }

        /// <summary>
        /// Keeps only TE_CALLSTATE events, so notifications and call hub events do not shift the
        /// expected sequences.
        /// </summary>
        private CALL_STATE[] States()
        {
            return events.Where(e => e.tapiEvent == TAPI_EVENT.TE_CALLSTATE).Select(e => e.callState).ToArray();
        }

        [Fact]
        public void StartListsTheLines()
        {
            Start("Line 1", "Line 2");
            Assert.Equal("Line 1;Line 2", UnmanagedExportsList.getLineListStr());
            // Starting again rebuilds the addresses from the new, empty name list, so the joined
            // list becomes empty.
            Start();
            Assert.Equal("", UnmanagedExportsList.getLineListStr());
        }

        [Fact]
        public void CallsArriveOnlyWhileTheLineIsRegistered()
        {
            Start("Line 1");
            Assert.Equal(0, UnmanagedExportsList.registerOnLine(0));
            CallIn("5559876");
            // The stub raises a notification first, then the CS_OFFERING state, whose message
            // carries the caller's number.
            Assert.Equal(new[] { TAPI_EVENT.TE_CALLNOTIFICATION, TAPI_EVENT.TE_CALLSTATE }, events.Select(e => e.tapiEvent));
            Assert.Equal((TAPI_EVENT.TE_CALLSTATE, CALL_STATE.CS_OFFERING, "5559876"), events[1]);
            Assert.Equal(0, UnmanagedExportsList.unregisterOnLine(0));
            CallIn("5559876");
            // After unregistering, the stub's CallIn finds no registration and returns without
            // raising, so the count stays at 2.
            Assert.Equal(2, events.Count);
        }

        [Fact]
        public void LastCallerIsTheNumberThatCalledIn()
        {
            Start("Line 1");
            UnmanagedExportsList.registerOnLine(0);
            CallIn("5559876");
            Assert.Equal("5559876", UnmanagedExportsList.getLastCaller());
        }

        [Theory]
        [InlineData("5551234", false)]
        [InlineData("192.0.2.7", true)]
        public void MakeCallConnects(string number, bool isIpCall)
        {
            Start("Line 1");
            Assert.Equal(0, UnmanagedExportsList.makeCall(number, isIpCall));
            Assert.Equal(new[] { CALL_STATE.CS_INPROGRESS, CALL_STATE.CS_CONNECTED }, States());
            // The first event, CS_INPROGRESS, carries the dialled number; the connected one
            // carries a different message, as the native listener test shows.
            Assert.Equal(number, events[0].message);
        }

        [Fact]
        public void HangUpDisconnects()
        {
            Start("Line 1");
            UnmanagedExportsList.makeCall("5551234", false);
            Assert.Equal(0, UnmanagedExportsList.disconnecCurrentCall());
            Assert.Equal(CALL_STATE.CS_DISCONNECTED, States().Last());
        }

        [Fact]
        public void TransferTakesBothCallsOffTheStation()
        {
            Start("Line 1");
            UnmanagedExportsList.makeCall("5551234", false);
            Assert.Equal(0, UnmanagedExportsList.transferCall("5550002"));
            // Skip(4) passes over INPROGRESS and CONNECTED from makeCall and the same pair from
            // the consultation call's Connect; the transfer's Finish then disconnects the primary
            // call and then the consultation call.
            Assert.Equal(new[] { CALL_STATE.CS_DISCONNECTED, CALL_STATE.CS_DISCONNECTED }, States().Skip(4));
        }

        [Fact]
        public void ConferenceRaisesACallHubEvent()
        {
            Start("Line 1");
            UnmanagedExportsList.makeCall("5551234", false);
            Assert.Equal(0, UnmanagedExportsList.addToConferenceCall("5550001"));
            // The stub's Finish in conference mode raises only TE_CALLHUB, so it is the last
            // event.
            Assert.Equal(TAPI_EVENT.TE_CALLHUB, events.Last().tapiEvent);
        }

        [Fact]
        public void NativeListenerReceivesEachEventUntilTurnedOff()
        {
            var received = new List<string>();
            callnotification.raiseFeedbackExternal listener = (tapiEvent, callState, msg) =>
            {
                received.Add(tapiEvent + "," + callState + "," + msg);
                return 0;
            };
            Start("Line 1");
            UnmanagedExportsList.setExternalListener(Marshal.GetFunctionPointerForDelegate(listener));
            UnmanagedExportsList.makeCall("5551234", false);
            // The listener gets plain numbers: TE_CALLSTATE is 8, CS_INPROGRESS 1 and CS_CONNECTED
            // 2 in the stub's enums.
            Assert.Equal(new[] { "8,1,5551234", "8,2,CONNECTED AS: CP_OWNER" }, received);
            UnmanagedExportsList.setExternalListener(IntPtr.Zero);
            UnmanagedExportsList.disconnecCurrentCall();
            Assert.Equal(2, received.Count);
            // Keeps the delegate from being collected while native code may still hold its
            // function pointer.
            GC.KeepAlive(listener);
        }

        [Fact]
        public void StatusPrintsALine()
        {
            Start("Line 1");
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            UnmanagedExportsList.status("ready");
            // The console is put back before asserting, so a failure does not leave later output
            // captured in the StringWriter.
            Console.SetOut(console);
            Assert.Equal("ready" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void NothingArrivesAfterShutDown()
        {
            Start("Line 1");
            UnmanagedExportsList.registerOnLine(0);
            UnmanagedExportsList.Dispose();
            CallIn("5559876");
            UnmanagedExportsList.makeCall("5551234", false);
            Assert.Empty(events);
        }

        [Fact]
        public void ErrorPathsReturnTheirCodes()
        {
            Start("Line 1");
            Assert.Equal(1, UnmanagedExportsList.makeCall("", false));
            // "call me" has no digit, so the stub's Connect throws ArgumentException, which
            // makeCall reports as 2, not the 1 given for an empty number.
            Assert.Equal(2, UnmanagedExportsList.makeCall("call me", false));
            // With no connected call, hanging up, transferring and conferencing each return 1.
            Assert.Equal(1, UnmanagedExportsList.disconnecCurrentCall());
            Assert.Equal(1, UnmanagedExportsList.transferCall("5550002"));
            Assert.Equal(1, UnmanagedExportsList.addToConferenceCall("5550001"));
            // Only one line exists, so index 1 is out of range, and unregistering a line that was
            // never registered also gives 1.
            Assert.Equal(1, UnmanagedExportsList.registerOnLine(1));
            Assert.Equal(1, UnmanagedExportsList.unregisterOnLine(0));
        }
    }
}
