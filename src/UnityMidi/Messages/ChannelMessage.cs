/*
 * Defines the MIDI channel commands by their status-byte values, a read-only channel message
 * tagged with the track it came from, and a builder that makes one from settable fields. GetBytes
 * joins the command and channel into one status byte and adds the two data bytes.
 */
namespace UnityMidi.Messages
{
    public enum ChannelCommand
    {
        /// <summary>
        /// Each value is the upper four bits of a status byte with channel 0; a message ORs its
        /// channel into the lower four, so NoteOn on channel 1 is 0x91.
        /// </summary>
        NoteOff = 0x80,
        NoteOn = 0x90,
        PolyPressure = 0xA0,
        Controller = 0xB0,
        ProgramChange = 0xC0,
        ChannelPressure = 0xD0,
        PitchWheel = 0xE0
    }

    /// <summary>
    /// A channel message with the track it came from.
    /// </summary>
    public class ChannelMessage
    {
        /// <summary>
        /// Values are stored as given, with no range check.
        /// </summary>
        public ChannelMessage(ChannelCommand aCommand, int aMidiChannel, int aData1, int aData2)
        {
            Command = aCommand;
            MidiChannel = aMidiChannel;
            Data1 = aData1;
            Data2 = aData2;
        }

        public ChannelCommand Command { get; private set; }
        /// <summary>0 to 15.</summary>
        public int MidiChannel { get; private set; }
        public int Data1 { get; private set; }
        public int Data2 { get; private set; }
        /// <summary>
        /// The only settable property; the sequence loader sets it to the index of the source
        /// track.
        /// </summary>
        public int TrackID { get; set; }

        /// <summary>
        /// Always 3 bytes: status, data1, data2.
        /// </summary>
        public byte[] GetBytes()
        {
            // For example, NoteOn, channel 1, 64, 80 gives 91 40 50. The casts keep only the low 8
            // bits, and the channel must stay within 0 to 15 to leave the command's nibble as it
            // is.
            return new byte[] { (byte)((int)Command | MidiChannel), (byte)Data1, (byte)Data2 };
        }
    }

    public class ChannelMessageBuilder
    {
        public ChannelCommand Command { get; set; }
        /// <summary>0 unless set.</summary>
        public int MidiChannel { get; set; }
        public int Data1 { get; set; }
        public int Data2 { get; set; }
        public ChannelMessage Result { get; private set; }

        /// <summary>
        /// Result is null until Build is called. Each call makes a new message from the current
        /// values and leaves earlier results unchanged. TrackID stays 0 in built messages.
        /// </summary>
        public void Build()
        {
            Result = new ChannelMessage(Command, MidiChannel, Data1, Data2);
        }
    }
}
