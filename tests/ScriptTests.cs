/*
 * Exercises the MIDI scripts end to end. Each test builds scenes in code, sends lifecycle messages
 * and runs frames as a host would, then checks both the listener events and the lines the output
 * devices received. A static constructor subscribes once to the scripts' static events and logs
 * them into heard. Each test's constructor clears heard together with the device registry, saved
 * preferences and GUI state, and sets the device lists through environment variables. Dispose
 * suppresses the finalizers of the components the test added and disposes any sequencer, so that
 * leftovers from one test do not act during the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using NAudio.Midi;
using UnityEngine;
using UnityMidi.Messages;
using UnityMidi.Unity;
using Xunit;
using static MidiSequencerScript;

// The stand-ins and the scripts' events are static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests through the scripts as a host joins them.
/// </summary>
public class ScriptTests : IDisposable
{
    /// <summary>
    /// Static because the handlers that fill it are subscribed in the static constructor.
    /// </summary>
    static readonly List<string> heard = new List<string>();
    readonly List<Component> components = new List<Component>();

    static ScriptTests()
    {
        // Subscribed only once per process. Because the events are static, subscribing in the
        // instance constructor would add handlers again for every test and log each event more
        // than once.
        MidiSequencerScript.NoteOnEvent += (note, value) => heard.Add("NoteOn " + note + " " + value);
        MidiSequencerScript.NoteOffEvent += (note, value) => heard.Add("NoteOff " + note + " " + value);
        MidiSequencerScript.RightPedalOnEvent += (pedal, value) => heard.Add("RightOn " + pedal + " " + value);
        MidiSequencerScript.RightPedalOffEvent += (pedal, value) => heard.Add("RightOff " + pedal + " " + value);
        MidiSequencerScript.CenterPedalOnEvent += (pedal, value) => heard.Add("CenterOn " + pedal + " " + value);
        MidiSequencerScript.LeftPedalOnEvent += (pedal, value) => heard.Add("LeftOn " + pedal + " " + value);
        MidiSequencerScript.PlayingStarted += (sender, e) => heard.Add("Started");
        MidiSequencerScript.PlayingStopped += (sender, e) => heard.Add("Stopped");
        MidiSequencerScript.PlayingContinued += (sender, e) => heard.Add("Continued");
        MidiSequencerScript.PlayingCompleted += (sender, e) => heard.Add("Completed");
        MidiSequencerScript.AsyncLoaded += (sender, e) => heard.Add("Loaded");
    }

    public ScriptTests()
    {
        // Two devices each way, so index 0 is Unity Loopback for input and Synth A for output.
        Environment.SetEnvironmentVariable("MIDI_IN_DEVICES", "Unity Loopback;Keyboard");
        Environment.SetEnvironmentVariable("MIDI_OUT_DEVICES", "Synth A;Synth B");
        // Closing first disconnects any device a previous test left connected. Clearing then drops
        // them, so SynthA starts with an empty received list.
        MidiInPlugin.Close();
        MidiOutPlugin.Close();
        MidiInPlugin.devices.Clear();
        MidiOutPlugin.devices.Clear();
        // Saved device names from an earlier test would otherwise steer which devices the
        // selection connects.
        PlayerPrefs.DeleteAll();
        MidiSelection.showMidiDevices = false;
        GUI.click = null;
        heard.Clear();
    }

    public void Dispose()
    {
        foreach (Component component in components)
        {
            // Their finalizers would close the shared device stand-in during another test.
            GC.SuppressFinalize(component);
            // Disposing ends the sequencer's playing thread, so it cannot raise events into the
            // next test's heard.
            if (component is MidiSequencerScript)
                ((MidiSequencerScript)component).sequencer.Dispose();
        }
    }

    T Add<T>(GameObject scene) where T : Component, new()
    {
        T component = scene.AddComponent<T>();
        components.Add(component);
        return component;
    }

    /// <summary>
    /// A scene with the sequencer script, awake and started, and Synth A connected for its output.
    /// </summary>
    MidiSequencerScript Sequencer(TextAsset midiFile = null)
    {
        GameObject scene = new GameObject();
        MidiSequencerScript script = Add<MidiSequencerScript>(scene);
        script.midiFile = midiFile;
        script.playOnStart = midiFile != null;
        script.delay = 0;
        scene.SendMessage("Awake");
        scene.SendMessage("Start");
        // Connected after Start, so its received list begins with "connected", which the tests
        // either skip or expect.
        MidiOutPlugin.ConnectDevice(0);
        return script;
    }

    static List<string> SynthA
    {
        // Throws KeyNotFoundException if Synth A has not been connected during the current test,
        // since the constructor clears the registry.
        get { return MidiOutPlugin.devices["Synth A"].received; }
    }

    /// <summary>
    /// Runs frames, as the host does, until the condition holds.
    /// </summary>
    static void Frames(MidiSequencerScript script, Func<bool> until)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Gives up after 5 seconds, so a condition that never holds fails the assertion below
        // instead of hanging the run.
        while (!until() && clock.Elapsed.TotalSeconds < 5)
        {
            MonoBehaviour.StepCoroutines();
            script.gameObject.SendMessage("Update");
            Thread.Sleep(2);
        }
        Assert.True(until());
    }

    /// <summary>
    /// Two tracks of 96 ticks a quarter note, 96 ticks long: a program change, the sustain pedal
    /// and a note on channel 0 in track 0, a note on channel 1 in track 1.
    /// </summary>
    static TextAsset Song(int microsecondsPerQuarterNote)
    {
        // NAudio numbers channels from 1, so channels 1 and 2 here become 0 and 1 in
        // ChannelMessage. The first note runs from tick 0 to 48, the second from 24 to 72, and the
        // sustain pedal (controller 64) is released at 96. Program 40 is Violin.
        MidiEventCollection events = new MidiEventCollection(1, 96);
        NoteOnEvent first = new NoteOnEvent(0, 1, 60, 100, 48);
        NoteOnEvent second = new NoteOnEvent(24, 2, 64, 80, 48);
        events.AddTrack(new List<MidiEvent> { new TempoEvent(microsecondsPerQuarterNote, 0), new PatchChangeEvent(0, 1, 40),
            new ControlChangeEvent(0, 1, MidiController.Sustain, 127), first, first.OffEvent,
            new ControlChangeEvent(96, 1, MidiController.Sustain, 0), new MetaEvent(MetaEventType.EndTrack, 0, 96) });
        events.AddTrack(new List<MidiEvent> { second, second.OffEvent, new MetaEvent(MetaEventType.EndTrack, 0, 96) });
        MemoryStream stream = new MemoryStream();
        MidiFile.Export(stream, events);
        return new TextAsset(stream.ToArray()) { name = "song" };
    }

    [Fact]
    public void PlayOnStartPlaysTheFileInOrderToListenersAndOut()
    {
        // At 20000 microseconds a quarter note, the 96-tick song lasts 96 × 20000 / 96 / 1000 = 20
        // ms.
        MidiSequencerScript script = Sequencer(Song(20000));
        Frames(script, () => heard.Contains("Completed"));

        // The tempo and program change reach no listener. Sustain shows as the right pedal, and
        // the events follow tick order.
        Assert.Equal(new[] { "Loaded", "Started", "RightOn right 127", "NoteOn 60 100", "NoteOn 64 80", "NoteOff 60 0",
            "NoteOff 64 0", "RightOff right 0", "Completed" }, heard);
        // Skip(1) drops "connected". C0 28 00 is program 40 on channel 0, and the 91 and 81 lines
        // are the second note on channel 1.
        Assert.Equal(new[] { "C0 28 00", "B0 40 7F", "90 3C 64", "91 40 50", "80 3C 00", "81 40 00", "B0 40 00" }, SynthA.Skip(1));
        Assert.Equal("Violin", script.channels[0].instrumentName);
        // 96 is the tick of the end-of-track events, the last in both tracks.
        Assert.Equal(96, script.GetLength());
        Assert.Equal(SequencerState.finished, script.sequencerState);
    }

    [Fact]
    public void LoadsTakeTheirBranches()
    {
        MidiSequencerScript script = Sequencer();

        Assert.True(script.LoadMidiTextAsset(Song(20000)));
        Assert.Equal(2, script.tracks.Length);
        Assert.Equal(new[] { "Loaded" }, heard);
        // Unparsable bytes are expected to make the load fail, leave one track, and still record
        // the name.
        Assert.False(script.LoadMidiTextAsset(new TextAsset(new byte[0]) { name = "empty" }));
        Assert.Single(script.tracks);
        Assert.Equal("empty", script.lastLoadedFile);
        // A null asset is expected to fail without changing lastLoadedFile.
        Assert.False(script.LoadMidiTextAsset(null));
        Assert.Equal("empty", script.lastLoadedFile);
        // Resources.Load finds no Resources/no such song.bytes under the working folder and
        // returns null.
        Assert.False(script.LoadMidiFileFromResources("no such song"));
        Assert.Single(script.tracks);
        Assert.Equal("no such song", script.lastLoadedFile);
        // Failed loads are expected to raise no Loaded event.
        Assert.Equal(new[] { "Loaded" }, heard);
    }

    [Fact]
    public void StopSilencesAndContinuePlaysOnFromThePosition()
    {
        MidiSequencerScript script = Sequencer();
        script.LoadMidiTextAsset(Song(500000));
        script.Play();
        Frames(script, () => heard.Contains("NoteOn 60 100"));
        script.Stop();
        // At 500000 the second note is due 125 ms after the start. Sleeping past that shows that
        // it did not play after Stop.
        Thread.Sleep(200);
        Frames(script, () => heard.Contains("Stopped"));

        Assert.Equal(SequencerState.stopped, script.sequencerState);
        Assert.DoesNotContain("NoteOn 64 80", heard);
        heard.Clear();
        // Resuming at tick 48 skips both note-ons and plays on from the note-off at 48.
        script.SetPosition(48);
        script.Continue();
        Thread.Sleep(50);
        // 50 ms at 500000 is 50 × 1000 × 96 / 500000 = 9.6 ticks, about tick 57. The range allows
        // for scheduling delays but requires movement past 48.
        Assert.InRange(script.GetPosition(), 49, 96);
        Frames(script, () => heard.Contains("Completed"));
        Assert.Equal(new[] { "Continued", "NoteOff 60 0", "NoteOff 64 0", "RightOff right 0", "Completed" }, heard);
    }

    [Fact]
    public void FiltersScaleAndMute()
    {
        MidiSequencerScript script = Sequencer();
        script.LoadMidiTextAsset(Song(20000));
        // Velocity 100 × 0.5 gives 50, 0x32 on the device.
        script.volume = 0.5f;
        script.useTracks = true;
        script.tracks[1].enabled = false;
        script.Play();
        Frames(script, () => heard.Contains("Completed"));

        Assert.Contains("NoteOn 60 50", heard);
        Assert.Contains("90 3C 32", SynthA);
        Assert.DoesNotContain(heard, line => line.StartsWith("NoteOn 64"));
        Assert.DoesNotContain(SynthA, line => line.StartsWith("91 40"));

        script.useTracks = false;
        script.useChannels = true;
        script.channels[0].enabled = false;
        heard.Clear();
        SynthA.Clear();
        // With channel 0 disabled, this note is expected to be dropped at Update. The next note,
        // sent with midiOut off, should reach listeners only.
        script.SendNoteOn(62, 100);
        script.gameObject.SendMessage("Update");
        script.channels[0].enabled = true;
        script.midiOut = false;
        script.SendNoteOn(63, 100);
        Frames(script, () => heard.Count > 0);
        Assert.Equal(new[] { "NoteOn 63 50" }, heard);
        Assert.Empty(SynthA);
    }

    [Fact]
    public void SentNotesReachListenersAndOutScaledByVolume()
    {
        MidiSequencerScript script = Sequencer();
        script.volume = 0.5f;
        script.SendNoteOn(60, 100);
        script.SendNoteOff(60);
        Frames(script, () => heard.Count == 2);
        // 100 × 0.001 gives a velocity of 0. Listeners are expected to get that note-on as NoteOff
        // 62 0, while the device still gets 90 3E 00.
        script.volume = 0.001f;
        script.SendNoteOn(62, 100);
        Frames(script, () => heard.Count == 3);

        Assert.Equal(new[] { "NoteOn 60 50", "NoteOff 60 0", "NoteOff 62 0" }, heard);
        Assert.Equal(new[] { "connected", "90 3C 32", "80 3C 00", "90 3E 00" }, SynthA);
    }

    [Fact]
    public void InitSequenceIsRecordedUntilTheFirstNoteOnThenResentAndCleared()
    {
        MidiSequencerScript script = Sequencer();
        script.SendNoteOff(60);
        script.SendNoteOn(61, 100);
        script.SendNoteOff(62);
        Frames(script, () => heard.Count == 3);

        // Only the note-off sent before the first note-on is expected to be recorded.
        Assert.Equal(new[] { 60 }, script.midiInitSequence.Select(message => message.Data1));
        // Controllers 66 and 67 are added directly and are expected to come back as the center and
        // left pedal events.
        script.midiInitSequence.Add(new ChannelMessage(ChannelCommand.Controller, 0, 66, 127));
        script.midiInitSequence.Add(new ChannelMessage(ChannelCommand.Controller, 0, 67, 100));
        heard.Clear();
        script.ResendMidiInitSequence();
        Frames(script, () => heard.Count == 3);
        Assert.Equal(new[] { "NoteOff 60 0", "CenterOn center 127", "LeftOn left 100" }, heard);
        // The first four lines are "connected" and the three earlier messages.
        Assert.Equal(new[] { "80 3C 00", "B0 42 7F", "B0 43 64" }, SynthA.Skip(4));

        script.ClearMidiInitSequence();
        heard.Clear();
        script.ResendMidiInitSequence();
        script.gameObject.SendMessage("Update");
        Assert.Empty(heard);
    }

    [Fact]
    public void ApplicationPauseStopsAndResumePlaysOn()
    {
        MidiSequencerScript script = Sequencer();
        script.LoadMidiTextAsset(Song(500000));
        script.Play();
        Frames(script, () => heard.Contains("NoteOn 60 100"));
        // Pausing about 50 ms in, the second note's due time of 125 ms has not yet come, so it
        // plays only after the resume.
        Thread.Sleep(50);
        script.gameObject.SendMessage("OnApplicationPause", true);
        // 200 ms passes that due time, showing that nothing plays while paused.
        Thread.Sleep(200);

        Assert.Equal(SequencerState.paused, script.sequencerState);
        script.gameObject.SendMessage("OnApplicationPause", false);
        // The state is expected to switch back before any frame runs.
        Assert.Equal(SequencerState.playing, script.sequencerState);
        Frames(script, () => heard.Contains("Completed"));
        // The expected log has Continued before Stopped, and no Started for the resume.
        Assert.Equal(new[] { "Loaded", "Started", "RightOn right 127", "NoteOn 60 100", "Continued", "Stopped", "NoteOn 64 80", "NoteOff 60 0",
            "NoteOff 64 0", "RightOff right 0", "Completed" }, heard);
    }

    [Fact]
    public void SelectionPicksConnectsSavesRefreshesAndCloses()
    {
        GameObject scene = new GameObject();
        Add<MidiSelection>(scene);
        scene.SendMessage("Awake");
        scene.SendMessage("Start");
        // By default Synth A, output index 0, is connected, while Unity Loopback, input index 0,
        // is not.
        Assert.True(MidiOutPlugin.devices["Synth A"].connected);
        Assert.False(MidiInPlugin.devices.ContainsKey("Unity Loopback"));

        // Each OnGUI is one frame with one click. "Midi" opens the device lists, and the list
        // clicks use the "label: entry" form that SelectionGrid matches.
        foreach (string click in new[] { "Midi", "MIDI OUT: Synth B", "MIDI IN: Keyboard", "MIDI IN: Unity Loopback" })
        {
            GUI.click = click;
            scene.SendMessage("OnGUI");
        }
        Assert.True(MidiSelection.showMidiDevices);
        Assert.False(MidiOutPlugin.devices["Synth A"].connected);
        Assert.True(MidiOutPlugin.devices["Synth B"].connected);
        Assert.Equal("Synth B", PlayerPrefs.GetString("MidiOutName", null));
        Assert.True(MidiInPlugin.devices["Keyboard"].connected);
        // Clicking Unity Loopback is expected to leave it unconnected.
        Assert.False(MidiInPlugin.devices.ContainsKey("Unity Loopback"));

        // Synth B moves to index 0. Refresh is expected to reconnect it by its saved name, not by
        // its old index.
        Environment.SetEnvironmentVariable("MIDI_OUT_DEVICES", "Synth B;Synth A");
        MidiOutPlugin.DisconnectDevice();
        GUI.click = "Refresh";
        scene.SendMessage("OnGUI");
        Assert.True(MidiOutPlugin.devices["Synth B"].connected);
        Assert.False(MidiOutPlugin.devices["Synth A"].connected);
        GUI.lines.Clear();
        GUI.click = null;
        scene.SendMessage("OnGUI");
        Assert.Contains("(x) Synth B", GUI.lines);

        // The saved devices are unplugged: both lists fall back to None and nothing connects.
        Environment.SetEnvironmentVariable("MIDI_IN_DEVICES", "Unity Loopback");
        Environment.SetEnvironmentVariable("MIDI_OUT_DEVICES", "Synth A");
        MidiOutPlugin.DisconnectDevice();
        GUI.click = "Refresh";
        scene.SendMessage("OnGUI");
        GUI.lines.Clear();
        GUI.click = "Close";
        scene.SendMessage("OnGUI");
        // The radio lines of the in list and then the out list, each headed by None.
        Assert.Equal(new[] { "(x) None", "( ) Unity Loopback", "(x) None", "( ) Synth A" }, GUI.lines.Where(line => line.StartsWith("(")));
        Assert.False(MidiOutPlugin.devices["Synth A"].connected);
        Assert.False(MidiSelection.showMidiDevices);
    }

    [Fact]
    public void SettingsConnectThePortsInRangeAndSetTheInstrument()
    {
        GameObject scene = new GameObject();
        MidiSettings settings = Add<MidiSettings>(scene);
        // Port 2 is out of range for the two input devices, so nothing is expected to connect for
        // input. Port 1 is Synth B.
        settings.midiInPort = 2;
        settings.midiOutPort = 1;
        settings.instrument = ProgramEnum.Violin;
        scene.SendMessage("Awake");

        Assert.Empty(MidiInPlugin.devices);
        Assert.Equal(new[] { "Synth B" }, MidiOutPlugin.devices.Keys);
        // Program change 40 (0x28) on channels 0 to 15, C0 to CF. ToString("X") gives the same
        // upper-case digit that BitConverter prints.
        Assert.Equal(new[] { "connected" }.Concat(Enumerable.Range(0, 16).Select(channel => "C" + channel.ToString("X") + " 28 00")),
            MidiOutPlugin.devices["Synth B"].received);
    }

    [Fact]
    public void ShutdownSilencesClosesTheDevicesAndDisposesTheSequencer()
    {
        GameObject scene = new GameObject();
        Add<MidiSelection>(scene);
        MidiSequencerScript script = Add<MidiSequencerScript>(scene);
        scene.SendMessage("Awake");
        scene.SendMessage("Start");
        scene.SendMessage("OnApplicationQuit");

        Assert.False(script.initialized);
        List<string> received = SynthA;
        // 34 lines: "connected", controller 120 (0x78) on all 16 channels, controller 121 (0x79)
        // on all 16, then "disconnected".
        Assert.Equal(34, received.Count);
        Assert.Equal(new[] { "B0 78 00", "BF 78 00", "B0 79 00", "BF 79 00", "disconnected" },
            new[] { received[1], received[16], received[17], received[32], received[33] });
        Assert.False(MidiOutPlugin.devices["Synth A"].connected);

        // The scene is loaded again after the first one closed. The first one's finalizer must
        // not close what the second one connected.
        CloseScene();
        GameObject later = new GameObject();
        Add<MidiSelection>(later);
        later.SendMessage("Awake");
        later.SendMessage("Start");
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.True(MidiOutPlugin.devices["Synth A"].connected);
    }

    /// <summary>
    /// Not inlined, so that the scene is unreachable once this method returns and the collection in
    /// the test can finalize it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void CloseScene()
    {
        GameObject scene = new GameObject();
        scene.AddComponent<MidiSelection>();
        scene.SendMessage("Awake");
        scene.SendMessage("Start");
        scene.SendMessage("OnDestroy");
    }
}
