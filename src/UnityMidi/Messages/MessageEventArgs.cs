/*
 * Event arguments that carry a played message to listeners: a ChannelMessage for channel events
 * and the raw byte array for system-exclusive ones.
 */
using System;

namespace UnityMidi.Messages
{
    public class ChannelMessageEventArgs : EventArgs
    {
        public ChannelMessageEventArgs(ChannelMessage aMessage)
        {
            Message = aMessage;
        }

        public ChannelMessage Message { get; private set; }
    }

    public class SysExMessageEventArgs : EventArgs
    {
        public SysExMessageEventArgs(byte[] aMessage)
        {
            Message = aMessage;
        }

        public byte[] Message { get; private set; }
    }
}
