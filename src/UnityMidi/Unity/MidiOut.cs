using UnityMidi.Messages;

namespace UnityMidi.Unity
{
    /// <summary>
    /// Sends to the devices connected through MidiOutPlugin.
    /// </summary>
    public static class MidiOut
    {
        public static void SendShortMessage(int aStatus, int aData1, int aData2)
        {
            MidiOutPlugin.SendMessage(new byte[] { (byte)aStatus, (byte)aData1, (byte)aData2 });
        }

        /// <summary>
        /// Controller 120 on each of the 16 channels.
        /// </summary>
        public static void AllSoundOff()
        {
            SendToAllChannels((int)ChannelCommand.Controller, 120, 0);
        }

        /// <summary>
        /// Controller 121 on each of the 16 channels.
        /// </summary>
        public static void ResetAllControllers()
        {
            SendToAllChannels((int)ChannelCommand.Controller, 121, 0);
        }

        /// <summary>
        /// The program change on each of the 16 channels.
        /// </summary>
        public static void SetInstrument(ProgramEnum aInstrument)
        {
            SendToAllChannels((int)ChannelCommand.ProgramChange, (int)aInstrument, 0);
        }

        static void SendToAllChannels(int aCommand, int aData1, int aData2)
        {
            for (int channel = 0; channel < 16; channel++)
                SendShortMessage(aCommand | channel, aData1, aData2);
        }
    }
}
