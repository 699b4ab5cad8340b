// The start: a console host that does the Unity engine's part for the scripts, through the Unity
// stand-in in stubs/, and no more. It builds the scene in code, sends the lifecycle messages, runs
// about 60 frames a second, hands typed lines in as clicks and application events, and prints the
// events and the window.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
using UnityMidi.Unity;

/// <summary>
/// Each pass of the loop in Run is one frame. At most one typed line is consumed per frame, either
/// as a pause or resume command or as that frame's GUI click.
/// </summary>
static class Program
{
    /// <summary>
    /// Filled by the input thread and drained by the frame loop, one line a frame.
    /// </summary>
    static readonly ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
    /// <summary>
    /// Volatile because the input thread writes it and the frame loop reads it.
    /// </summary>
    static volatile bool inputEnded;
    /// <summary>
    /// Set by the extra PlayingCompleted handler in Listen, and used so that piped input ends the
    /// program once the song has finished.
    /// </summary>
    static bool completed;

    static int Main(string[] args)
    {
        // Accepts only a song, or a song followed by "--settings" and three values, as in song.mid
        // --settings 0 1 Violin. Anything else exits with code 2.
        if (args.Length != 1 && (args.Length != 5 || args[1] != "--settings"))
        {
            Console.Error.WriteLine("usage: example SONG [--settings IN OUT INSTRUMENT]");
            return 2;
        }

        Run(args);
        // As Unity's shutdown does: the scene is dropped and the finalizers run.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        return 0;
    }

    /// <summary>
    /// Run is kept apart from Main and not inlined, so that once it returns nothing on Main's frame
    /// still refers to the scene, and the collection in Main can finalize its components.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Run(string[] args)
    {
        GameObject scene = new GameObject { name = "Midi" };
        if (args.Length == 5)
        {
            MidiSettings settings = scene.AddComponent<MidiSettings>();
            // int.Parse and Enum.Parse throw on text they cannot read. Enum.Parse also accepts a
            // number, such as 40 for Violin.
            settings.midiInPort = int.Parse(args[2]);
            settings.midiOutPort = int.Parse(args[3]);
            settings.instrument = Enum.Parse<ProgramEnum>(args[4]);
        }
        else
        {
            scene.AddComponent<MidiSelection>();
        }

        MidiSequencerScript sequencer = scene.AddComponent<MidiSequencerScript>();
        sequencer.playOnStart = true;
        // A path that exists is read into a TextAsset named after the file without its extension.
        // Any other argument is handed over as fileName.
        if (File.Exists(args[0]))
            sequencer.midiFile = new TextAsset(File.ReadAllBytes(args[0])) { name = Path.GetFileNameWithoutExtension(args[0]) };
        else
            sequencer.fileName = args[0];

        // Subscribed before Awake and Start so that no event raised from then on goes unprinted.
        Listen();
        // Background, so that a ReadLine still blocking does not keep the process alive after Main
        // returns.
        new Thread(ReadInput) { IsBackground = true }.Start();

        // AddComponent does not call Awake, so the fields set above are in place before it runs.
        scene.SendMessage("Awake");
        scene.SendMessage("Start");

        bool paused = false;
        List<string> window = new List<string>();
        while (true)
        {
            string line;
            typed.TryDequeue(out line);
            // Also ends when input is closed and the queue is empty, as long as the song has
            // completed or the app is paused. While paused no frames run, so completion could
            // never arrive.
            if (line == "quit" || (line == null && inputEnded && (completed || paused)))
                break;
            if (line == "pause" || line == "resume")
            {
                paused = line == "pause";
                scene.SendMessage("OnApplicationPause", paused);
            }
            else if (!paused)
            {
                MonoBehaviour.StepCoroutines();
                scene.SendMessage("Update");

                // Cleared so that lines holds only this frame's drawing. The click is set only
                // during OnGUI, so each line counts as at most one click.
                GUI.lines.Clear();
                GUI.click = line;
                scene.SendMessage("OnGUI");
                GUI.click = null;
                // The window is printed only when it differs from the last one printed, so a GUI
                // that does not change prints once.
                if (!GUI.lines.SequenceEqual(window))
                {
                    window = new List<string>(GUI.lines);
                    foreach (string drawn in window)
                        Console.WriteLine("| " + drawn);
                }
            }
            // 16 ms a frame gives about 62 frames a second, fewer when a frame's work takes time.
            Thread.Sleep(16);
        }

        scene.SendMessage("OnApplicationQuit");
        scene.SendMessage("OnDestroy");
        // Clears the static reference, so the collection in Main can finalize the script.
        MidiSequencerScript.singleton = null;
    }

    static void ReadInput()
    {
        string line;
        // ReadLine returns null at the end of input. Lines are trimmed, so " quit " still matches.
        while ((line = Console.ReadLine()) != null)
            typed.Enqueue(line.Trim());
        inputEnded = true;
    }

    static void Listen()
    {
        MidiSequencerScript.NoteOnEvent += Note("NoteOn");
        MidiSequencerScript.NoteOffEvent += Note("NoteOff");
        MidiSequencerScript.RightPedalOnEvent += Pedal("RightPedalOn");
        MidiSequencerScript.RightPedalOffEvent += Pedal("RightPedalOff");
        MidiSequencerScript.CenterPedalOnEvent += Pedal("CenterPedalOn");
        MidiSequencerScript.CenterPedalOffEvent += Pedal("CenterPedalOff");
        MidiSequencerScript.LeftPedalOnEvent += Pedal("LeftPedalOn");
        MidiSequencerScript.LeftPedalOffEvent += Pedal("LeftPedalOff");
        MidiSequencerScript.PlayingStarted += Say("PlayingStarted");
        MidiSequencerScript.PlayingStopped += Say("PlayingStopped");
        MidiSequencerScript.PlayingContinued += Say("PlayingContinued");
        MidiSequencerScript.PlayingCompleted += Say("PlayingCompleted");
        MidiSequencerScript.PlayingCompleted += (sender, e) => completed = true;
        MidiSequencerScript.AsyncLoaded += Say("AsyncLoaded");
    }

    static MidiSequencerScript.MidiNoteEventHandler Note(string name)
    {
        // Prints one line per event, such as "NoteOn 60 100" or "RightPedalOn right 127".
        return (note, value) => Console.WriteLine(name + " " + note + " " + value);
    }

    static MidiSequencerScript.MidiPedalEventHandler Pedal(string name)
    {
        return (pedal, value) => Console.WriteLine(name + " " + pedal + " " + value);
    }

    static EventHandler Say(string name)
    {
        return (sender, e) => Console.WriteLine(name);
    }
}
