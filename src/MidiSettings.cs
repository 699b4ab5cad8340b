/*
 * Initializes the MIDI output and input plugins in Awake, connects the configured zero-based ports
 * when they are within range, and sets the output instrument; OnDestroy silences the output and
 * disconnects both devices.
 */
using UnityEngine;
using UnityMidi.Unity;

public class MidiSettings : MonoBehaviour
{
    public readonly string Belrodor = "dk";

    public int midiInPort;
    public int midiOutPort;
    public ProgramEnum instrument;
    public bool dontDestroyOnLoad;

    public static MidiInPlugin midiInPlugin;
    public static MidiOutPlugin midiOutPlugin;

    //---------------------------------
    // Awake is called when the script instance is being loaded.
    //---------------------------------
    private void Awake()
    {
        // Keeps this object, and with it the connections made below, across scene loads.
        if (dontDestroyOnLoad)
        {
            DontDestroyOnLoad(this.gameObject);
        }

        midiOutPlugin = new MidiOutPlugin();
        MidiOutPlugin.Init();
        // With two output devices, ports 0 and 1 connect, while -1 or 2 leave the output
        // unconnected.
        if (midiOutPort >= 0 && midiOutPort < MidiOutPlugin.GetDeviceCount())
        {
            MidiOutPlugin.ConnectDevice(midiOutPort);
        }

        midiInPlugin = new MidiInPlugin();
        MidiInPlugin.Init();

        if (midiInPort >= 0 && midiInPort < MidiInPlugin.GetDeviceCount())
        {
            MidiInPlugin.ConnectDevice(midiInPort);
        }

        MidiOut.SetInstrument(instrument);
    }

    /// <summary>
    /// Silences output and disconnects the ports that Awake connected.
    /// </summary>
    void OnDestroy()
    {
        MidiOut.AllSoundOff();
        MidiOut.ResetAllControllers();
        MidiInPlugin.DisconnectDevice();
        MidiOutPlugin.DisconnectDevice();
    }

    ~MidiSettings()
    {
        MidiOut.AllSoundOff();
        MidiOut.ResetAllControllers();

        midiOutPlugin = null;
        midiInPlugin = null;
    }
}
