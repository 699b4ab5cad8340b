using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using NAudio.Midi;
using UnityMidi.Messages;

namespace UnityMidi.Sequencing
{
    /// <summary>
    /// One event of a sequence at its absolute tick: a channel message, a sysex message, or else a
    /// tempo change.
    /// </summary>
    internal class SequenceEvent
    {
        public int Tick;
        public ChannelMessage Message;
        public byte[] SysEx;
        public int Tempo;
    }

    /// <summary>
    /// The tracks of a Standard MIDI File, merged for the Sequencer into one list in tick order,
    /// events at one tick in track order.
    /// </summary>
    public class Sequence : IDisposable
    {
        int length;

        public int Format { get; set; }
        /// <summary>The number of tracks.</summary>
        public int Count { get; private set; }
        internal int Division { get; private set; }
        internal List<SequenceEvent> Events { get; private set; } = new List<SequenceEvent>();

        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;
        public event EventHandler<AsyncCompletedEventArgs> LoadCompleted;

        /// <summary>
        /// The tick of the last event of the longest track.
        /// </summary>
        public int GetLength()
        {
            return length;
        }

        public void LoadFromMemoryStream(MemoryStream aStream)
        {
            MidiFile file = new MidiFile(aStream, false);
            List<SequenceEvent> events = new List<SequenceEvent>();
            length = 0;

            for (int track = 0; track < file.Tracks; track++)
            {
                foreach (MidiEvent midiEvent in file.Events[track])
                {
                    SequenceEvent item = new SequenceEvent { Tick = (int)midiEvent.AbsoluteTime };
                    length = Math.Max(length, item.Tick);

                    if (midiEvent.CommandCode < MidiCommandCode.Sysex)
                    {
                        // The short message counts channels from 0, as ChannelMessage does.
                        int message = midiEvent.GetAsShortMessage();
                        item.Message = new ChannelMessage((ChannelCommand)(message & 0xF0), message & 0x0F,
                                (message >> 8) & 0x7F, (message >> 16) & 0x7F) { TrackID = track };
                    }
                    else if (midiEvent is SysexEvent)
                        item.SysEx = ((SysexEvent)midiEvent).Data;
                    else if (midiEvent is TempoEvent)
                        item.Tempo = ((TempoEvent)midiEvent).MicrosecondsPerQuarterNote;
                    else
                        continue;

                    events.Add(item);
                }
            }

            // OrderBy is stable, so events at one tick keep their track order.
            Events = events.OrderBy(e => e.Tick).ToList();
            Division = file.DeltaTicksPerQuarterNote;
            Format = file.FileFormat;
            Count = file.Tracks;

            if (LoadCompleted != null)
                LoadCompleted(this, new AsyncCompletedEventArgs(null, false, null));
        }

        public void Dispose()
        {
            Events = new List<SequenceEvent>();
        }
    }
}
