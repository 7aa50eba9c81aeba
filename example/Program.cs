// Plays an outside caller of pridarex through UnmanagedExportsList. TAPIClass.LineNames and
// TAPIClass.CallIn play the host's part on the TAPI 3 stand-in.
// Arguments: number to dial, number calling in, number to add to a conference, number to transfer to.
using System;
using System.Runtime.InteropServices;
using pridarex;
using TAPI3Lib;

string Arg(int i) => i < args.Length ? args[i] : "";
callnotification.raiseFeedbackExternal listener = (tapiEvent, callState, msg) =>
{
    Console.WriteLine("listener: event " + tapiEvent + ", state " + callState + ", " + msg);
    return 0;
};

TAPIClass.LineNames = new[] { "Line 1", "Line 2" };
UnmanagedExportsList.initializetapi3();
UnmanagedExportsList.setExternalListener(Marshal.GetFunctionPointerForDelegate(listener));
UnmanagedExportsList.status("lines: " + UnmanagedExportsList.getLineListStr());
UnmanagedExportsList.status("register on line 0: " + UnmanagedExportsList.registerOnLine(0));
UnmanagedExportsList.Instance.tapiObject.CallIn(0, Arg(1));
UnmanagedExportsList.status("last caller: " + UnmanagedExportsList.getLastCaller());
UnmanagedExportsList.status("call: " + UnmanagedExportsList.makeCall(Arg(0), false));
UnmanagedExportsList.status("conference: " + UnmanagedExportsList.addToConferenceCall(Arg(2)));
UnmanagedExportsList.status("transfer: " + UnmanagedExportsList.transferCall(Arg(3)));
UnmanagedExportsList.status("hang up: " + UnmanagedExportsList.disconnecCurrentCall());
UnmanagedExportsList.status("unregister: " + UnmanagedExportsList.unregisterOnLine(0));
UnmanagedExportsList.Dispose();
GC.KeepAlive(listener);
