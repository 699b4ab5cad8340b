/*
 * Empty event arguments for the Stopped and Chased events. They carry no data.
 */
using System;

namespace UnityMidi.Processing
{
    public class ChasedEventArgs : EventArgs
    {
    }

    public class StoppedEventArgs : EventArgs
    {
    }
}
