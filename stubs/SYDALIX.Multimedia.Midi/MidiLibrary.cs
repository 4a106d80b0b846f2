// Stand-in for the Windows MIDI library (SYDALIX.Multimedia / SYDALIX.Multimedia.Midi) and, behind
// it, the unit on the other end of the cable: only the members the program calls. Port 0 is the
// simulated unit (SimulatedUnit.cs); OutputDevice.Send hands each message to it, and its replies
// come back through InputDevice.SysExMessageReceived on the unit's own thread.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SYDALIX.Multimedia
{
    public class ErrorEventArgs : EventArgs
    {
        public ErrorEventArgs(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }
}

namespace SYDALIX.Multimedia.Midi
{
    /// <summary>A complete system-exclusive message, F0 … F7.</summary>
    public class SysExMessage
    {
        private readonly byte[] _bytes;

        public SysExMessage(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 2 || bytes[0] != 0xF0 || bytes[bytes.Length - 1] != 0xF7)
            {
                throw new ArgumentException("Not a system-exclusive message");
            }
            _bytes = (byte[])bytes.Clone();
        }

        public byte[] GetBytes()
        {
            return (byte[])_bytes.Clone();
        }
    }

    public class SysExMessageEventArgs : EventArgs
    {
        public SysExMessageEventArgs(SysExMessage message)
        {
            Message = message;
        }

        public SysExMessage Message { get; }
    }

    public class OutputDeviceException : Exception
    {
        public OutputDeviceException(string message) : base(message) { }
    }

    /// <summary>Common part of the two port kinds: the port number, the handle and the open ports.</summary>
    public abstract class MidiPort
    {
        private static int _lastHandle;
        protected static readonly List<MidiPort> OpenPorts = new List<MidiPort>();

        protected MidiPort(int deviceID)
        {
            if (deviceID < 0 || deviceID >= InputDevice.DeviceCount)
            {
                throw new OutputDeviceException("MMSYSERR_BADDEVICEID: no MIDI device " + deviceID);
            }
            DeviceID = deviceID;
            Handle = (IntPtr)System.Threading.Interlocked.Increment(ref _lastHandle);
            lock (OpenPorts)
            {
                OpenPorts.Add(this);
            }
        }

        public int DeviceID { get; }

        public IntPtr Handle { get; }

        public bool IsClosed { get; private set; }

        public virtual void Close()
        {
            IsClosed = true;
            lock (OpenPorts)
            {
                OpenPorts.Remove(this);
            }
        }

        protected static void Close<T>(IntPtr handle) where T : MidiPort
        {
            MidiPort port;
            lock (OpenPorts)
            {
                port = OpenPorts.OfType<T>().FirstOrDefault(p => p.Handle == handle);
            }
            if (port == null)
            {
                throw new OutputDeviceException("MMSYSERR_INVALHANDLE");
            }
            port.Close();
        }

        protected static List<T> Ports<T>() where T : MidiPort
        {
            lock (OpenPorts)
            {
                return OpenPorts.OfType<T>().ToList();
            }
        }
    }

    public class InputDevice : MidiPort
    {
        public InputDevice(int deviceID) : base(deviceID) { }

        /// <summary>1 while the simulated unit is plugged in, else 0.</summary>
        public static int DeviceCount
        {
            get { return SimulatedUnit.Current != null ? 1 : 0; }
        }

        public bool IsRecording { get; private set; }

        public event EventHandler<SysExMessageEventArgs> SysExMessageReceived;

        public event EventHandler<ErrorEventArgs> Error;

        public static void Close(IntPtr handle)
        {
            Close<InputDevice>(handle);
        }

        public void StartRecording()
        {
            IsRecording = !IsClosed;
        }

        public void StopRecording()
        {
            IsRecording = false;
        }

        public override void Close()
        {
            IsRecording = false;
            base.Close();
        }

        /// <summary>The unit's side of the cable: a message it sends reaches every recording port.</summary>
        internal static void Deliver(byte[] message)
        {
            foreach (var port in Ports<InputDevice>().Where(p => p.IsRecording))
            {
                port.SysExMessageReceived?.Invoke(port, new SysExMessageEventArgs(new SysExMessage(message)));
            }
        }

        /// <summary>The cable is pulled: every open port reports an error.</summary>
        internal static void Unplugged()
        {
            foreach (var port in Ports<InputDevice>())
            {
                port.Error?.Invoke(port, new ErrorEventArgs(new InvalidOperationException("MIDI device removed")));
            }
        }
    }

    public class OutputDevice : MidiPort
    {
        public OutputDevice(int deviceID) : base(deviceID) { }

        public static void Close(IntPtr handle)
        {
            Close<OutputDevice>(handle);
        }

        /// <summary>Hands the message to the unit; the reply, if any, comes later on another thread.</summary>
        public void Send(SysExMessage message)
        {
            var unit = SimulatedUnit.Current;
            if (IsClosed || unit == null)
            {
                throw new OutputDeviceException("MMSYSERR_NODRIVER: the MIDI device is not open");
            }
            unit.Receive(message.GetBytes());
        }
    }
}
