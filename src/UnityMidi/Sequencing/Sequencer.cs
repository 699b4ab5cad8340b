/*
 * Plays a loaded Sequence in real time on a background thread. It turns tick distances into
 * milliseconds from the tempo in force and the file's division, and raises ChannelMessagePlayed,
 * SysExMessagePlayed and PlayingCompleted from that thread. Start, Continue, Stop and Dispose
 * first end any running thread through Halt, so a new thread starts only after the old one has
 * been joined. The playing flag and every event raise share one lock, so once Halt has cleared the
 * flag no further playback event goes out. Position reaches the thread through seek and the wake
 * signal, which also cuts its waits short.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using UnityMidi.Messages;
using UnityMidi.Processing;

namespace UnityMidi.Sequencing
{
    /// <summary>
    /// Plays a Sequence on a thread of its own and raises its events on that thread.
    /// </summary>
    public class Sequencer : IDisposable
    {
        /// <summary>
        /// 500000 microseconds a quarter note is 120 quarter notes a minute.
        /// </summary>
        const int DefaultTempo = 500000; // microseconds a quarter note until the first tempo change

        readonly object gate = new object();
        /// <summary>
        /// Set by Position and Halt so that a thread sleeping in WaitOne wakes at once.
        /// </summary>
        readonly AutoResetEvent wake = new AutoResetEvent(false);
        Thread thread;
        volatile bool playing;
        volatile int position;
        /// <summary>
        /// A tick to jump to, or -1 for no pending jump. The thread reads and clears it in one
        /// Interlocked step.
        /// </summary>
        int seek;

        public Sequence Sequence { get; set; }

        /// <summary>
        /// In ticks. While playing, the tick reached; setting it then carries on from the new tick.
        /// </summary>
        public int Position
        {
            get { return position; }
            set
            {
                // Position is updated at once, so a read just after the set sees the new tick
                // before the thread has moved there.
                position = value;
                seek = value;
                wake.Set();
            }
        }

        public event EventHandler PlayingCompleted;
        public event EventHandler<ChannelMessageEventArgs> ChannelMessagePlayed;
        public event EventHandler<SysExMessageEventArgs> SysExMessagePlayed;
        public event EventHandler<StoppedEventArgs> Stopped;
        public event EventHandler<ChasedEventArgs> Chased;

        public void Start()
        {
            Halt();
            position = 0;
            Begin();
        }

        /// <summary>
        /// Resumes from position, which the thread kept current both while waiting and at each
        /// event, so Continue after Stop carries on near where playback stopped.
        /// </summary>
        public void Continue()
        {
            Halt();
            Begin();
        }

        /// <summary>
        /// Does something only while playing. No event of the playback comes after it returns.
        /// </summary>
        public void Stop()
        {
            // Stopped is raised only if a thread was actually playing, and only after Halt has
            // joined it, so it comes after the last played event.
            if (Halt() && Stopped != null)
                Stopped(this, new StoppedEventArgs());
        }

        public void Dispose()
        {
            Halt();
        }

        void Begin()
        {
            // Makes the new thread seek to the resume tick and rebuild the tempo in force there;
            // from 0 it skips nothing.
            seek = position;
            playing = true;
            thread = new Thread(Play) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// Ends the playing thread and waits for it. Returns whether it was playing.
        /// </summary>
        bool Halt()
        {
            bool wasPlaying;
            lock (gate)
            {
                wasPlaying = playing;
                playing = false;
            }

            // The thread is joined even when it already ended on its own, so that the field is
            // reset for the next Begin.
            if (thread != null)
            {
                wake.Set();
                thread.Join();
                thread = null;
            }
            return wasPlaying;
        }

        void Play()
        {
            List<SequenceEvent> events = Sequence.Events;
            int division = Sequence.Division;
            int index = 0;
            int tempo = DefaultTempo;
            int baseTick = 0;
            double baseMs = 0;
            Stopwatch clock = Stopwatch.StartNew();

            while (playing)
            {
                // Taking and clearing seek in one step means a jump set during this pass is kept
                // for the next pass instead of being lost.
                int to = Interlocked.Exchange(ref seek, -1);
                if (to >= 0)
                {
                    // Carries on from the new tick with the tempo in force there.
                    index = 0;
                    tempo = DefaultTempo;
                    // Scans from the start to the first event at or after the target, applying the
                    // tempo changes passed on the way. With the test song and a target of 48, the
                    // note-ons at 0 and 24 are skipped and the note-off at 48 plays next.
                    for (; index < events.Count && events[index].Tick < to; index++)
                    {
                        // An event with neither a message nor sysex data is a tempo change.
                        if (events[index].Message == null && events[index].SysEx == null)
                            tempo = events[index].Tempo;
                    }
                    baseTick = to;
                    // The new tick is anchored to now, so playback goes on from there at once
                    // without a gap.
                    baseMs = clock.Elapsed.TotalMilliseconds;
                }

                if (index == events.Count)
                    break;

                SequenceEvent item = events[index];
                // For example, with division 96 and tempo 20000, tick 48 from an anchor at 0 is
                // due 48 × 20000 / 96 / 1000 = 10 ms after the anchor; at 500000 it is due after
                // 250 ms.
                double due = baseMs + (item.Tick - baseTick) * (double)tempo / division / 1000;
                double now = clock.Elapsed.TotalMilliseconds;
                if (due > now)
                {
                    // Estimates the tick reached between events: with tempo 500000, 125 ms after
                    // the anchor gives 125 × 1000 × 96 / 500000 = 24 ticks.
                    position = baseTick + (int)((now - baseMs) * 1000 * division / tempo);
                    // The wait is capped at 10 ms so that seeks and halts are seen promptly, and
                    // rounded up so that the thread does not wake before the event is due.
                    wake.WaitOne((int)Math.Min(Math.Ceiling(due - now), 10));
                    continue;
                }

                lock (gate)
                {
                    // Checked under the lock, so no event is raised once Halt has cleared the
                    // flag.
                    if (!playing)
                        return;
                    position = item.Tick;
                    if (item.Message != null)
                    {
                        if (ChannelMessagePlayed != null)
                            ChannelMessagePlayed(this, new ChannelMessageEventArgs(item.Message));
                    }
                    else if (item.SysEx != null)
                    {
                        if (SysExMessagePlayed != null)
                            SysExMessagePlayed(this, new SysExMessageEventArgs(item.SysEx));
                    }
                    else
                    {
                        tempo = item.Tempo;
                        baseTick = item.Tick;
                        // The new tempo is anchored at the due time, not at now, so lateness in
                        // one wait does not add up over later events.
                        baseMs = due;
                    }
                }
                index++;
            }

            lock (gate)
            {
                // A halt that came first suppresses completion. Clearing the flag makes a later
                // Stop find nothing playing, so it raises no Stopped.
                if (!playing)
                    return;
                playing = false;
                if (PlayingCompleted != null)
                    PlayingCompleted(this, EventArgs.Empty);
            }
        }
    }
}
