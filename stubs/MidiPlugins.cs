// Stand-in for the native MIDI plugin and its devices, which these machines lack. The device names
// come from the environment variables MIDI_IN_DEVICES and MIDI_OUT_DEVICES (names separated by ';'),
// read each time the list is asked for. Each device prints a line for each connect, disconnect and
// message it gets, and keeps those lines in received. Nothing here throws before Init or after Close.
using System;
using System.Collections.Generic;

namespace UnityMidi.Unity
{
    public class MidiDevice
    {
        public readonly string name;
        public bool connected;
        public readonly List<string> received = new List<string>();

        public MidiDevice(string name)
        {
            this.name = name;
        }

        public void Receive(string line)
        {
            received.Add(line);
            Console.WriteLine(name + ": " + line);
        }
    }

    /// <summary>
    /// The plugin's static calls. Each closed type keeps its own devices, so MIDI in and out are
    /// apart.
    /// </summary>
    public class MidiPlugin<T>
    {
        static readonly string kind = typeof(T).Name == "MidiInPlugin" ? "IN" : "OUT";

        /// <summary>
        /// Every device connected so far, by name.
        /// </summary>
        public static readonly Dictionary<string, MidiDevice> devices = new Dictionary<string, MidiDevice>();

        static string[] Names()
        {
            string names = Environment.GetEnvironmentVariable("MIDI_" + kind + "_DEVICES") ?? string.Empty;
            return names.Split(';', StringSplitOptions.RemoveEmptyEntries);
        }

        public static void Init()
        {
        }

        public static int GetDeviceCount()
        {
            return Names().Length;
        }

        public static string GetDeviceName(int i)
        {
            return Names()[i];
        }

        public static void ConnectDevice(int i)
        {
            string name = GetDeviceName(i);
            lock (devices)
            {
                MidiDevice device;
                if (!devices.TryGetValue(name, out device))
                    devices[name] = device = new MidiDevice("MIDI " + kind + " " + name);
                device.connected = true;
                device.Receive("connected");
            }
        }

        /// <summary>
        /// Disconnects every connected device.
        /// </summary>
        public static void DisconnectDevice()
        {
            lock (devices)
            {
                foreach (MidiDevice device in devices.Values)
                {
                    if (device.connected)
                        device.Receive("disconnected");
                    device.connected = false;
                }
            }
        }

        public static void Close()
        {
            DisconnectDevice();
        }

        protected static void Send(string line)
        {
            lock (devices)
            {
                foreach (MidiDevice device in devices.Values)
                {
                    if (device.connected)
                        device.Receive(line);
                }
            }
        }
    }

    public class MidiInPlugin : MidiPlugin<MidiInPlugin>
    {
    }

    public class MidiOutPlugin : MidiPlugin<MidiOutPlugin>
    {
        /// <summary>
        /// Hands a 3-byte message to each connected out device.
        /// </summary>
        public static void SendMessage(byte[] message)
        {
            Send(BitConverter.ToString(message).Replace('-', ' '));
        }
    }
}
