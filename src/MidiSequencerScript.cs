/*
 * Plays a MIDI sequence loaded from a TextAsset or a Resources file, and passes on what it plays
 * as static C# events and, optionally, as short messages on the MIDI output. The sequencer's
 * callbacks only enqueue under locker: channel messages, plus one marker for each stop and each
 * completion. Update drains these on Unity's main thread in ProcessMidiSequencerMessages, which
 * scales note-on velocities by volume, applies the channel and track filters, tracks pedal and
 * instrument state for each channel, raises the events and records the messages that come before
 * the first note. Awake creates the sequencer and sets the singleton before Start loads a file and
 * schedules playback after delay seconds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using UnityEngine;
using UnityMidi;
using UnityMidi.Sequencing;
using UnityMidi.Messages;
using UnityMidi.Processing;
using UnityMidi.Unity;

public class MidiSequencerScript : MonoBehaviour
{
    //----------------------------------------------
    // The sequencer messages are placed into a queue and process at a regular
    // pace by the Update() method.
    //----------------------------------------------

    public delegate void MidiNoteEventHandler(byte aMidiIdx, byte aValue);
    public delegate void MidiPedalEventHandler(PedalEnum aPedal, byte aValue);

    /// <summary>
    /// Play and Continue set playing, the queued markers set finished or stopped during Update, and
    /// OnApplicationPause sets paused.
    /// </summary>
    public SequencerState sequencerState = SequencerState.finished;
    public bool initialized;
    public Sequence sequence;
    public Sequencer sequencer;

    /// <summary>
    /// Stays true until the first NoteOn is processed; while it is true, every processed channel
    /// message is appended to midiInitSequence.
    /// </summary>
    public bool recordMidiInitSequence = true;

    //----------------------------------------------
    // Structs
    //----------------------------------------------

    public struct ChannelStruct
    {
        /// <summary>
        /// When useChannels is set, enabled decides whether NoteOn messages on this channel are
        /// passed on; the instrument fields are filled by ProgramChange messages.
        /// </summary>
        public bool enabled;
        public Color color;
        public byte instrumentIndex;
        public string instrumentName;
    }

    public struct TrackStruct
    {
        /// <summary>
        /// When useTracks is set, this decides whether NoteOn messages are passed on; it is looked
        /// up by the message's TrackID.
        /// </summary>
        public bool enabled;
        public Color color;
    }

    public enum SequencerState
    {
        finished,
        paused,
        playing,
        stopped
    }

    /// <summary>
    /// Holds the message currently being processed in ProcessMidiSequencerMessages and is
    /// overwritten by each dequeue.
    /// </summary>
    ChannelMessage chmsg;

    //----------------------------------------------
    // Fields, properties & events
    //----------------------------------------------

    public static MidiSequencerScript singleton;

    /// <summary>
    /// When set, Start loads this asset; otherwise Start loads the Resources file named by
    /// fileName.
    /// </summary>
    public TextAsset midiFile = null;
    public bool playOnStart;
    public bool useChannels;
    public bool useTracks;

    readonly object locker = new object();
    /// <summary>
    /// Filled from the sequencer thread and drained in Update(). Every access must hold locker.
    /// </summary>
    Queue<ChannelMessage> channelMessages = new Queue<ChannelMessage>(1000);
    /// <summary>
    /// Each entry is only a marker and its value is ignored; each marker raises one PlayingStopped
    /// or PlayingCompleted during Update.
    /// </summary>
    Queue<int> stoppedMessages = new Queue<int>(10);
    Queue<int> completedMessages = new Queue<int>(10);
    /// <summary>
    /// Sixteen entries, one for each MIDI channel, looked up by the message's channel number; the
    /// pedal arrays below are indexed the same way.
    /// </summary>
    public ChannelStruct[] channels = new ChannelStruct[16];
    public TrackStruct[] tracks = new TrackStruct[0];
    public string lastLoadedFile=string.Empty;
    public bool[] rightPedalDown = new bool[16];
    public bool[] centerPedalDown = new bool[16];
    public bool[] leftPedalDown = new bool[16];
    public List<ChannelMessage> midiInitSequence = new List<ChannelMessage>();

    /// <summary>
    /// Factor applied to NoteOn velocity: 100 at 0.5 becomes 50.
    /// </summary>
    public float volume = 1.0f;
    public string fileName = string.Empty;
    /// <summary>
    /// Seconds that Start waits before calling Play.
    /// </summary>
    public float delay = 1.0f;
    /// <summary>
    /// When false, the events still fire but nothing is sent through MidiOut.
    /// </summary>
    public bool midiOut = true;

    /// <summary>
    /// Set back to true for each message; only the NoteOn filters set it to false.
    /// </summary>
    private static bool sendmessage = true;

    /// <summary>
    /// Must run before any other member uses sequence or sequencer; Awake calls it so that Start
    /// can load and play.
    /// </summary>
    private void CreateSequencer()
    {
        sequence = new Sequence();
        sequencer = new Sequencer();

        sequence.Format = 1;

        sequence.LoadProgressChanged += HandleLoadProgressChanged;
        sequence.LoadCompleted += HandleLoadCompleted;

        sequencer.Position = 0;
        sequencer.Sequence = sequence;
        sequencer.PlayingCompleted += HandlePlayingCompleted;
        sequencer.ChannelMessagePlayed += HandleChannelMessagePlayed;
        sequencer.Stopped += HandleStopped;
        sequencer.SysExMessagePlayed += HandleSysExMessagePlayed;
        sequencer.Chased += HandleChased;

        initialized = true;
    }

    private void DisposeSequencer()
    {
        // initialized is cleared before the objects are disposed, so code that checks it sees
        // false first.
        initialized = false;
        sequence.Dispose();
        sequencer.Dispose();
    }

    /// <summary>
    /// PlayingStarted is raised at once on the caller's thread, whereas completed and stopped
    /// events arrive later through Update.
    /// </summary>
    public void Play()
    {
        sequencerState = SequencerState.playing;
        sequencer.Start();
        OnPlayingStarted(new System.EventArgs());
    }

    System.Collections.IEnumerator DelayedStart(float aDelay)
    {
        yield return new WaitForSeconds(aDelay);
        Play();
    }

    public void Play(float aDelay)
    {
        // The coroutine is started by its name as a string, so DelayedStart must keep that name;
        // Start also uses this path.
        StartCoroutine("DelayedStart", aDelay);
    }

    /// <summary>
    /// Pending messages are dropped so that notes queued before the stop do not sound on the next
    /// Update. The state is left as paused when OnApplicationPause set it, so a later resume can
    /// call Continue.
    /// </summary>
    public void Stop()
    {
        sequencer.Stop();
        if (sequencerState != SequencerState.paused)
            sequencerState = SequencerState.finished;
        lock (locker)
        {
            channelMessages.Clear();
        }
    }

    public void Continue()
    {
        sequencer.Continue();
        sequencerState = SequencerState.playing;
        OnPlayingContinued(new System.EventArgs());
    }

    public int GetPosition()
    {
        return sequencer.Position;
    }

    public void SetPosition(int aPosition)
    {
        sequencer.Position = aPosition;
    }

    public int GetLength()
    {
        return sequence.GetLength();
    }

    /// <summary>
    /// Only the factor is stored; it affects NoteOn messages processed from the next Update on.
    /// </summary>
    public void Volume(float aValue, float aTime)
    {
        volume = aValue;
    }

    /// <summary>
    /// The messages are queued behind any pending ones and processed like played messages, so they
    /// are volume-scaled, filtered and sent to MIDI out again. If recording is still on, they are
    /// also appended to midiInitSequence a second time.
    /// </summary>
    public void ResendMidiInitSequence()
    {
        lock (locker)
        {
            for (int i = 0; i < midiInitSequence.Count; i++)
            {
                channelMessages.Enqueue(midiInitSequence[i]);
            }
        }
    }

    public void ClearMidiInitSequence()
    {
        midiInitSequence.Clear();
    }

    /// <summary>
    /// Goes through the same queue as sequenced notes, so it raises NoteOnEvent and reaches MIDI
    /// out on the next Update, with volume and the filters applied. TrackID 0 means the useTracks
    /// filter checks tracks[0].
    /// </summary>
    public void SendNoteOn(int aMidiIdx, int aVolume)
    {
        ChannelMessageBuilder builder = new ChannelMessageBuilder();
        builder.Command = ChannelCommand.NoteOn;
        builder.Data1 = aMidiIdx;
        builder.Data2 = aVolume;
        builder.Build();

        ChannelMessage message = builder.Result;
        message.TrackID = 0;

        HandleChannelMessagePlayed(null, new ChannelMessageEventArgs(message));
    }

    /// <summary>
    /// Goes through the same queue as sequenced messages, so the note-off is raised and sent on the
    /// next Update.
    /// </summary>
    public void SendNoteOff(int aMidiIdx)
    {
        ChannelMessageBuilder builder = new ChannelMessageBuilder();
        builder.Command = ChannelCommand.NoteOff;
        builder.Data1 = aMidiIdx;
        builder.Data2 = 0;
        builder.Build();

        ChannelMessage message = builder.Result;
        message.TrackID = 0;

        HandleChannelMessagePlayed(null, new ChannelMessageEventArgs(message));
    }

    /// <summary>
    /// All events are static and raised with a null sender. Most fire from Update on the main
    /// thread; PlayingStarted and PlayingContinued fire on the caller's thread, and AsyncLoaded
    /// fires from the load-completed handler.
    /// </summary>
    public static event MidiNoteEventHandler NoteOnEvent;
    public static event MidiNoteEventHandler NoteOffEvent;
    public static event MidiPedalEventHandler RightPedalOnEvent;
    public static event MidiPedalEventHandler RightPedalOffEvent;
    public static event MidiPedalEventHandler CenterPedalOnEvent;
    public static event MidiPedalEventHandler CenterPedalOffEvent;
    public static event MidiPedalEventHandler LeftPedalOnEvent;
    public static event MidiPedalEventHandler LeftPedalOffEvent;
    public static event EventHandler PlayingCompleted;
    public static event EventHandler PlayingStarted;
    public static event EventHandler PlayingStopped;
    public static event EventHandler PlayingContinued;
    public static event EventHandler AsyncLoaded;
    public static event EventHandler<ChannelMessageEventArgs> ChannelMessagePlayed;

    private static void OnNoteOn(byte aMidiIdx, byte aValue)
    {
        if (NoteOnEvent != null)
            NoteOnEvent(aMidiIdx, aValue);
    }

    private static void OnNoteOff(byte aMidiIdx, byte aValue)
    {
        if (NoteOffEvent != null)
            NoteOffEvent(aMidiIdx, aValue);
    }

    private static void OnRightPedalOn(PedalEnum aPedal, byte aValue)
    {
        if (RightPedalOnEvent != null)
            RightPedalOnEvent(aPedal, aValue);
    }

    private static void OnRightPedalOff(PedalEnum aPedal, byte aValue)
    {
        if (RightPedalOffEvent != null)
            RightPedalOffEvent(aPedal, aValue);
    }

    private static void OnCenterPedalOn(PedalEnum aPedal, byte aValue)
    {
        if (CenterPedalOnEvent != null)
            CenterPedalOnEvent(aPedal, aValue);
    }

    private static void OnCenterPedalOff(PedalEnum aPedal, byte aValue)
    {
        if (CenterPedalOffEvent != null)
            CenterPedalOffEvent(aPedal, aValue);
    }

    private static void OnLeftPedalOn(PedalEnum aPedal, byte aValue)
    {
        if (LeftPedalOnEvent != null)
            LeftPedalOnEvent(aPedal, aValue);
    }

    private static void OnLeftPedalOff(PedalEnum aPedal, byte aValue)
    {
        if (LeftPedalOffEvent != null)
            LeftPedalOffEvent(aPedal, aValue);
    }

    private static void OnChannelMessagePlayed(ChannelMessageEventArgs e)
    {
        if (ChannelMessagePlayed != null)
            ChannelMessagePlayed(null, e);
    }

    private static void OnAsyncLoaded(EventArgs e)
    {
        if (AsyncLoaded != null)
            AsyncLoaded(null, e);
    }

    private static void OnPlayingCompleted(EventArgs e)
    {
        if (PlayingCompleted != null)
            PlayingCompleted(null, e);
    }

    private static void OnPlayingStarted(EventArgs e)
    {
        if (PlayingStarted != null)
            PlayingStarted(null, e);
    }

    private static void OnPlayingStopped(EventArgs e)
    {
        if (PlayingStopped != null)
            PlayingStopped(null, e);
    }

    private void OnPlayingContinued(EventArgs e)
    {
        if (PlayingContinued != null)
            PlayingContinued(null, e);
    }

    /// <summary>
    /// The lock is taken for each item, so the sequencer thread can keep enqueueing while Update
    /// drains; messages added during the drain are handled in the same loop.
    /// </summary>
    private bool ChannelMessageDequeue(out ChannelMessage aChannelMessage)
    {
        lock (locker)
        {
            if (channelMessages.Count > 0)
            {
                aChannelMessage = channelMessages.Dequeue();
                return true;
            }

            aChannelMessage = null;
            return false;
        }
    }

    private bool CompletedMessageDequeue()
    {
        lock (locker)
        {
            if (completedMessages.Count > 0)
            {
                completedMessages.Dequeue();
                return true;
            }

            return false;
        }
    }

    private bool StoppedMessageDequeue()
    {
        lock (locker)
        {
            if (stoppedMessages.Count > 0)
            {
                stoppedMessages.Dequeue();
                return true;
            }

            return false;
        }
    }

    private void HandleLoadProgressChanged(object sender, ProgressChangedEventArgs e)
    {

    }

    private void HandleLoadCompleted(object sender, AsyncCompletedEventArgs e)
    {
        OnAsyncLoaded(new EventArgs());
    }

    /// <summary>
    /// Runs from the sequencer's callback, so it only enqueues and leaves all processing to Update.
    /// </summary>
    private void HandleChannelMessagePlayed(object sender, ChannelMessageEventArgs e)
    {
        lock (locker)
        {
            channelMessages.Enqueue(e.Message);
        }
    }

    private void HandleChased(object sender, ChasedEventArgs e)
    {

    }

    /// <summary>
    /// SysEx messages are received here but neither queued nor sent to MIDI out.
    /// </summary>
    private void HandleSysExMessagePlayed(object sender, SysExMessageEventArgs e)
    {

    }

    private void HandleStopped(object sender, StoppedEventArgs e)
    {
        lock (locker)
        {
            stoppedMessages.Enqueue(0);
        }
    }

    private void HandlePlayingCompleted(object sender, EventArgs e)
    {
        lock (locker)
        {
            completedMessages.Enqueue(0);
        }
    }

    /// <param name="aMidiFile"></param>
    public bool LoadMidiTextAsset(TextAsset aMidiFile)
    {
        // Returns true only when the asset has bytes. A null asset still stops playback and resets
        // controllers, but leaves tracks, channels and lastLoadedFile unchanged.
        bool result = false;

        sequencer.Stop();
        MidiOut.ResetAllControllers();

        if (aMidiFile != null)
        {
            if (aMidiFile.bytes.Length > 0)
            {
                MemoryStream stream = new MemoryStream(aMidiFile.bytes);
                sequence.LoadFromMemoryStream(stream);

                // One entry for each track in the loaded sequence, all enabled; track colors keep
                // their default value.
                tracks = new TrackStruct[sequence.Count];
                for (int i = 0; i < tracks.Length; i++)
                {
                    tracks[i].enabled = true;
                }

                for (int i = 0; i < channels.Length; i++)
                {
                    // Resetting each channel also clears the instrument index and name left by the
                    // previous file.
                    channels[i] = default(ChannelStruct);
                    channels[i].enabled = true;
                    channels[i].color = UnityEngine.Color.yellow;
                }

                result = true;
            }
            else
            {
                tracks = new TrackStruct[1]; // create an empty track & channel since otherwise
                for (int i = 0; i < tracks.Length; i++) // derivative scripts will complain.
                {
                    tracks[i].enabled = true;
                }

                for (int i = 0; i < channels.Length; i++)
                {
                    channels[i] = default(ChannelStruct);
                    channels[i].enabled = true;
                    channels[i].color = UnityEngine.Color.yellow;
                }
            }
            lastLoadedFile = aMidiFile.name;
        }

        return result;
    }

    /// <param name="aFileNameWithoutExt"></param>
    public bool LoadMidiFileFromResources(string aFileNameWithoutExt)
    {
        // A missing or empty resource returns false and gets the one-track placeholder;
        // lastLoadedFile is set to the requested name in both cases.
        bool result = false;

        sequencer.Stop();
        MidiOut.ResetAllControllers();
        // Resources.Load takes a path relative to a Resources folder, without the file extension.
        TextAsset ta = Resources.Load(aFileNameWithoutExt) as TextAsset;

        if (ta != null && ta.bytes.Length > 0)
        {
            MemoryStream stream = new MemoryStream(ta.bytes);
            sequence.LoadFromMemoryStream(stream);

            tracks = new TrackStruct[sequence.Count];
            for (int i = 0; i < tracks.Length; i++)
            {
                tracks[i].enabled = true;
            }

            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = default(ChannelStruct);
                channels[i].enabled = true;
                channels[i].color = UnityEngine.Color.yellow;
            }
            result = true;
        }
        else
        {
            tracks = new TrackStruct[1]; // create an empty track & channel since otherwise
            for (int i = 0; i < tracks.Length; i++) // derivative scripts will complain.
            {
                tracks[i].enabled = true;
            }

            for (int i = 0; i < channels.Length; i++)
            {
                channels[i] = default(ChannelStruct);
                channels[i].enabled = true;
                channels[i].color = UnityEngine.Color.yellow;
            }
        }

        lastLoadedFile = aFileNameWithoutExt;

        return result;
    }

    /// <summary>
    /// Handles delayed sequencer messages that are processed on the Main (Unity) thread.
    /// </summary>
    private void ProcessMidiSequencerMessages()
    {
        while (ChannelMessageDequeue(out chmsg))
        {
            sendmessage = true;
            // scratch holds the status byte, the first data byte (note or controller number) and
            // the second data byte (velocity or value); MidiOut sends scratch, while
            // ChannelMessagePlayed listeners receive chmsg.
            byte[] scratch = chmsg.GetBytes();

            switch (chmsg.Command)
            {
                case ChannelCommand.NoteOn:
                    // The flag is cleared before the append at the end of the loop, so the first
                    // NoteOn itself is never recorded.
                    recordMidiInitSequence=false; // stop recording because note on/off have occurred.

                    // 100 at volume 0.5 becomes 50, but 1 at 0.5 truncates to 0, which the
                    // branches below report as a note-off; the message is still sent as a NoteOn
                    // with velocity 0.
                    scratch[2] = (byte)(scratch[2] * volume);

                    // With both filters on, each filter that passes raises the note event, so a
                    // note on an enabled channel and an enabled track is reported twice; either
                    // disabled filter stops the message from being passed on.
                    if (useChannels || useTracks)
                    {
                        if (useChannels)
                        {
                            if (channels[chmsg.MidiChannel].enabled)
                            {
                                if (scratch[2] == 0)
                                    OnNoteOff(scratch[1], scratch[2]);
                                else
                                    OnNoteOn(scratch[1], scratch[2]);
                            }
                            else
                            {
                                sendmessage = false;
                            }
                        }

                        if (useTracks)
                        {
                            if (tracks[chmsg.TrackID].enabled)
                            {
                                if (scratch[2] == 0)
                                    OnNoteOff(scratch[1], scratch[2]);
                                else
                                    OnNoteOn(scratch[1], scratch[2]);
                            }
                            else
                            {
                                sendmessage = false;
                            }
                        }
                    }
                    else
                    {
                        if (scratch[2] == 0)
                            OnNoteOff(scratch[1], scratch[2]);
                        else
                            OnNoteOn(scratch[1], scratch[2]);
                    }
                    break;

                // NoteOff skips the filters and the volume scaling, so it is always passed on.
                case ChannelCommand.NoteOff:
                    OnNoteOff(scratch[1], scratch[2]);
                    break;

                case ChannelCommand.Controller:
                    // Any controller value above 0 counts as down, and only 0 counts as up.
                    if (chmsg.Data1 == 64) // the right (sustain or damper) pedal
                    {
                        if (scratch[2] > 0)
                        {
                            OnRightPedalOn(PedalEnum.right, scratch[2]);
                            rightPedalDown[chmsg.MidiChannel] = true;
                        }
                        else
                        {
                            OnRightPedalOff(PedalEnum.right, scratch[2]);
                            rightPedalDown[chmsg.MidiChannel] = false;
                        }
                    }
                    else if (chmsg.Data1 == 66) // the center (sostenuto) pedal
                    {
                        if (scratch[2] > 0)
                        {
                            OnCenterPedalOn(PedalEnum.center, scratch[2]);
                            centerPedalDown[chmsg.MidiChannel] = true;
                        }
                        else
                        {
                            OnCenterPedalOff(PedalEnum.center, scratch[2]);
                            centerPedalDown[chmsg.MidiChannel] = false;
                        }
                    }
                    else if (chmsg.Data1 == 67) // the left (una corda) pedal
                    {
                        if (scratch[2] > 0)
                        {
                            OnLeftPedalOn(PedalEnum.left, scratch[2]);
                            leftPedalDown[chmsg.MidiChannel] = true;
                        }
                        else
                        {
                            OnLeftPedalOff(PedalEnum.left, scratch[2]);
                            leftPedalDown[chmsg.MidiChannel] = false;
                        }
                    }
                    break;

                case ChannelCommand.ProgramChange:
                    // Data1 is the program number; its name is looked up in ProgramEnum, and
                    // Enum.GetName returns null for a number the enum does not define.
                    channels[chmsg.MidiChannel].instrumentIndex = (byte)chmsg.Data1;
                    channels[chmsg.MidiChannel].instrumentName = Enum.GetName(typeof(ProgramEnum), (ProgramEnum)chmsg.Data1);
                    break;
            }


            // Only the NoteOn branch can clear sendmessage, so every other command is always
            // published and sent.
            if (sendmessage)
            {
                OnChannelMessagePlayed(new ChannelMessageEventArgs(chmsg));

                if (midiOut)
                {
                    MidiOut.SendShortMessage(scratch[0], scratch[1], scratch[2]);
                }
            }

            // The recording of the MIDI Initialization sequence is a bit of a hack. If there are note on/off
            // events in the first part of the channel messages record those messages as the Init sequence.
            //
            // Pedal up/down do not trigger the recording since those are commands sent after the track is done so
            // that the pedal state is not carried over to the next practice loop.
            //
            if (recordMidiInitSequence)
            {
                midiInitSequence.Add(chmsg);
            }
        }

        // Completed markers are handled before stopped markers, so when both arrive in the same
        // frame the state ends as stopped.
        while (CompletedMessageDequeue())
        {
            sequencerState = SequencerState.finished;
            OnPlayingCompleted(System.EventArgs.Empty);
        }

        while (StoppedMessageDequeue())
        {
            sequencerState = SequencerState.stopped;
            OnPlayingStopped(System.EventArgs.Empty);

        }

    }

    void Start()
    {
        // Playback is scheduled after the load even when the load returned false.
        if (playOnStart)
        {
            if (midiFile != null)
                LoadMidiTextAsset(midiFile);
            else
                LoadMidiFileFromResources(fileName);

            StartCoroutine("DelayedStart", delay);
        }
    }

    void Awake()
    {
        // The singleton points at whichever instance ran Awake last.
        singleton = this;
        CreateSequencer();
    }

    /// <summary>
    /// Called either (1) before OnDisable()/OnDestroy() at the time the application is being closed,
    /// or (2) when quit in the editor.
    /// </summary>
    //--------------------------------------------
    void OnApplicationQuit()
    {
        DisposeSequencer();
    }

    /// <summary>
    /// Re-connects to the sequencer if the sequencer was previously paused. This method can
    /// be called multiple times in a row, so it must avoid re-connecting more than once
    /// in succession.
    /// </summary>
    /// <param name="pause"></param>
    void OnApplicationPause(bool pause)
    {
        // Resuming continues only when the pause branch set paused, so a resume after playback
        // finished or stopped does not restart it.
        if (!pause)
        {
            if (sequencerState == SequencerState.paused)
                Continue();
        }
        else
        {
            // paused is set before Stop so that Stop keeps it instead of writing finished.
            sequencerState = SequencerState.paused;
            Stop();
        }
    }

    void Update()
    {
        // This drain is the only place where queued sequencer output becomes events and MIDI out
        // messages.
        ProcessMidiSequencerMessages();
    }

}
