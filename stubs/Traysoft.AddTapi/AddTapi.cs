// Stand-in for Traysoft.AddTapi, Windows telephony (TAPI): a device this machine does not have.
// Lines and call events come only from the stand-in's own members (AddLine, RaiseCallEvent,
// RaiseError, RaiseLineEvent, RaiseLineDeviceState), which tests call. SerialNumber is kept and
// never checked.
using System;
using System.Collections.Generic;

namespace Traysoft.AddTapi
{
    public enum TapiCallDirection { Inbound, Outbound }

    public enum TapiLineDeviceState { Other, InService, OutOfService, Close, Disconnected, Connected }

    public class TapiException : Exception
    {
        public TapiException(string message) : base(message) { }
    }

    public class TapiLine
    {
        public string Name;
        public int RingsToAnswer = 1;
        public bool MonitorOnly;
        bool isOpen;

        public TapiLine(string name) { Name = name; }

        public bool IsOpen { get { return isOpen; } }

        public void Open(bool monitorOnly, object callSettings)
        {
            MonitorOnly = monitorOnly;
            isOpen = true;
        }

        public void Close() { isOpen = false; }
    }

    public class TapiCall
    {
        public string CallerID = "";
        public string CallerIDName = "";
        public string CalledID = "";
        public string CalledIDName = "";
        public Guid Guid = Guid.NewGuid();
        public TapiCallDirection Direction;
    }

    public class TapiEventArgs : EventArgs
    {
        public TapiCall Call;
        public TapiLine Line;
        public TapiEventArgs(TapiLine line, TapiCall call) { Line = line; Call = call; }
    }

    public class TapiErrorEventArgs : EventArgs
    {
        public TapiLine Line;
        public string Message;
        public TapiErrorEventArgs(TapiLine line, string message) { Line = line; Message = message; }
    }

    public class TapiLineDeviceStateEventArgs : EventArgs
    {
        public TapiLine Line;
        public TapiLineDeviceState LineDeviceState;
        public TapiLineDeviceStateEventArgs(TapiLine line, TapiLineDeviceState state) { Line = line; LineDeviceState = state; }
    }

    public delegate void TapiEventHandler(object sender, TapiEventArgs args);
    public delegate void TapiErrorEventHandler(object sender, TapiErrorEventArgs args);
    public delegate void TapiLineDeviceStateEventHandler(object sender, TapiLineDeviceStateEventArgs args);

    public static class TapiApp
    {
        public static string SerialNumber = "";
        static readonly List<TapiLine> lines = new List<TapiLine>();

        public static event TapiErrorEventHandler TapiError;
        public static event TapiEventHandler LineAdded;
        public static event TapiEventHandler LineClosed;
        public static event TapiEventHandler LineRemoved;
        public static event TapiEventHandler IncomingCall;
        public static event TapiEventHandler OutgoingCall;
        public static event TapiEventHandler CallConnected;
        public static event TapiEventHandler CallDisconnected;
        public static event TapiLineDeviceStateEventHandler LineDeviceState;

        public static List<TapiLine> Lines { get { return lines; } }

        public static void Initialize(string appName) { }

        /// <summary>Closes the lines and drops every handler; safe when Initialize never ran.</summary>
        public static void Shutdown()
        {
            foreach (TapiLine line in lines) line.Close();
            TapiError = null;
            LineAdded = LineClosed = LineRemoved = IncomingCall = OutgoingCall = CallConnected = CallDisconnected = null;
            LineDeviceState = null;
        }

        /// <summary>The stand-in's own: a line of this machine's telephony device.</summary>
        public static TapiLine AddLine(string name)
        {
            TapiLine line = new TapiLine(name);
            lines.Add(line);
            return line;
        }

        /// <summary>The stand-in's own: raises IncomingCall, OutgoingCall, CallConnected or CallDisconnected.</summary>
        public static void RaiseCallEvent(string eventName, TapiLine line, TapiCall call)
        {
            TapiEventHandler handler = eventName == "IncomingCall" ? IncomingCall
                : eventName == "OutgoingCall" ? OutgoingCall
                : eventName == "CallConnected" ? CallConnected
                : eventName == "CallDisconnected" ? CallDisconnected : null;
            if (handler != null) handler(null, new TapiEventArgs(line, call));
        }

        /// <summary>The stand-in's own: raises LineAdded, LineClosed or LineRemoved.</summary>
        public static void RaiseLineEvent(string eventName, TapiLine line)
        {
            TapiEventHandler handler = eventName == "LineAdded" ? LineAdded
                : eventName == "LineClosed" ? LineClosed
                : eventName == "LineRemoved" ? LineRemoved : null;
            if (handler != null) handler(null, new TapiEventArgs(line, null));
        }

        public static void RaiseError(TapiLine line, string message)
        {
            if (TapiError != null) TapiError(null, new TapiErrorEventArgs(line, message));
        }

        public static void RaiseLineDeviceState(TapiLine line, TapiLineDeviceState state)
        {
            if (LineDeviceState != null) LineDeviceState(null, new TapiLineDeviceStateEventArgs(line, state));
        }
    }
}
