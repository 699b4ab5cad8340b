/*
 * Shows a "Midi" button that opens a centered panel with two single-column toggle lists, one for
 * MIDI input devices and one for MIDI output devices, and connects whichever entry the user picks.
 * Each list starts with a "None" row, so list index n maps to plugin device n - 1 and index 0
 * means nothing is connected. Awake initializes the plugins, then Start calls Refresh, which
 * rebuilds both lists and reconnects the device whose name was saved in PlayerPrefs, or the
 * configured default when no name was saved. OnDestroy, OnApplicationQuit and the finalizer all
 * call Destroy, whose flag lets the shutdown run once.
 */
using System;
using UnityEngine;
using UnityMidi.Unity;

/// <summary>
/// Draws the on-screen lists for picking MIDI input and output devices. It also connects the
/// saved or default device.
/// The initialize fields should be checked on the same object as the MidiSelection script.
/// </summary>
public class MidiSelection : MonoBehaviour
{
    public GUISkin guiSkin;
    public int guiDepth;

    /// <summary>
    /// Static, so they are shared by every MidiSelection instance; Awake assigns them and Destroy
    /// sets them back to null.
    /// </summary>
    public static MidiInPlugin midiInPlugin;
    public static MidiOutPlugin midiOutPlugin;

    /// <summary>
    /// Static, so any script can open or close the panel by setting it; OnGUI reads it on every GUI
    /// pass.
    /// </summary>
    public static bool showMidiDevices = false;

    /// <summary>
    /// These counts include the "None" row, so 3 input devices give midiInCount 4; they size the
    /// panel box and place the buttons.
    /// </summary>
    int midiInCount;
    int midiOutCount;
    /// <summary>
    /// selMidiInInt is the committed selection, while the Temp field holds what SelectionGrid
    /// returned on this pass; a difference between the two means the user clicked.
    /// </summary>
    int selMidiInInt;
    int selMidiInIntTemp;
    int selMidiOutInt;
    int selMidiOutIntTemp;

    public bool initializeMidiIn = true;
    public bool initializeMidiOut = true;

    /// <summary>
    /// List index to connect when no name has been saved; 1 is the first real device, and 0 or an
    /// index past the list leaves "None".
    /// </summary>
    public int defaultMidiIn = 1;
    public int defaultMidiOut = 1;

    public bool showMidiButton = true;
    public Rect showMidiButtonRect = new Rect(10, 10, 100, 30);
    public float lineHeight = 25f;

    string[] selMidiIn = new string[0];
    string[] selMidiOut = new string[0];

    private void OnGUI()
    {
        if (showMidiDevices)
        {
            if (guiSkin)
                GUI.skin = guiSkin;

            GUI.depth = guiDepth;

            // The height follows the longer list: with lineHeight 25, 3 inputs and 1 output give
            // midiInCount 4 and a height of 150 + 5 * 25 = 275.
            GUI.Box(new Rect(Screen.width / 2 - 110 - 100, Screen.height / 2f - 100 - 100, 430,
                    150 + (midiInCount >= midiOutCount ? (midiInCount + 1) * lineHeight : (midiOutCount + 1) * lineHeight)), "");

            GUILayout.BeginArea(new Rect(Screen.width / 2 - 90 - 110, Screen.height / 2f - 95 - 95, 200, (midiInCount + 2) * 35));
            GUILayout.Label("MIDI IN \n");
            // Assigning the grid result and comparing it in one expression means a click is
            // handled on one pass only, because selMidiInInt is then set to match.
            if (selMidiInInt !=
                    (selMidiInIntTemp = GUILayout.SelectionGrid(selMidiInIntTemp, selMidiIn, 1, "toggle", GUILayout.Width(200))))
            {
                // Entries whose name contains "Unity" cannot be chosen: the Temp index is set
                // back, so the toggle returns to the current device.
                if (!selMidiIn[selMidiInIntTemp].Contains("Unity"))
                {
                    // Disconnecting first keeps at most one input connected; picking "None" (index
                    // 0) ends here, with nothing reconnected.
                    MidiInPlugin.DisconnectDevice();
                    selMidiInInt = selMidiInIntTemp;
                    // The name is saved rather than the index, so Refresh can find the same device
                    // after the device order changes.
                    PlayerPrefs.SetString("MidiInName", selMidiIn[selMidiInInt]);

                    if (selMidiInInt > 0)
                        MidiInPlugin.ConnectDevice(selMidiInInt - 1);
                }
                else
                    selMidiInIntTemp = selMidiInInt;
            }
            GUILayout.EndArea();

            GUILayout.BeginArea(new Rect(Screen.width / 2, Screen.height / 2f - 95 - 95, 200, (midiOutCount + 2) * 35));
            GUILayout.Label("MIDI OUT \n");
            if (selMidiOutInt !=
                    (selMidiOutIntTemp = GUILayout.SelectionGrid(selMidiOutIntTemp, selMidiOut, 1, "toggle", GUILayout.Width(200))))
            {
                // Unlike the input list, this list has no "Unity" check, so any entry can be
                // chosen.
                MidiOutPlugin.DisconnectDevice();
                selMidiOutInt = selMidiOutIntTemp;
                PlayerPrefs.SetString("MidiOutName", selMidiOut[selMidiOutInt]);

                if (selMidiOutInt > 0)
                    MidiOutPlugin.ConnectDevice(selMidiOutInt - 1);
            }
            GUILayout.EndArea();

            // Close and Refresh sit below the lists, at a height taken from the longer list, just
            // like the box.
            if (GUI.Button(new Rect(Screen.width / 2 + 100, Screen.height / 2f - 250 + 150 +
                (midiInCount >= midiOutCount ? (midiInCount + 1) * lineHeight : (midiOutCount + 1) * lineHeight), 80, 40), "Close"))
            {
                showMidiDevices = false;
            }

            if (GUI.Button(new Rect(Screen.width / 2 - 180, Screen.height / 2f - 250 + 150 +
                (midiInCount >= midiOutCount ? (midiInCount + 1) * lineHeight : (midiOutCount + 1) * lineHeight), 80, 40), "Refresh"))
            {
                Refresh();
            }
        }
        else
        {
            if (showMidiButton)
            {
                if (GUI.Button(showMidiButtonRect, "Midi"))
                {
                    showMidiDevices = true;
                }
            }
        }
    }

    /// <summary>
    /// Awake runs before Start, so the plugins are initialized before Refresh reads device counts
    /// and names; with an initialize flag off, that plugin is neither created nor initialized here.
    /// </summary>
    private void Awake()
    {
        if (initializeMidiIn)
        {
            midiInPlugin = new MidiInPlugin();
            MidiInPlugin.Init();
        }
        if (initializeMidiOut)
        {
            midiOutPlugin = new MidiOutPlugin();
            MidiOutPlugin.Init();
        }
    }

    //--------------------------------------------
    // Start is called just before any of the
    // Update methods are called the first time.
    //--------------------------------------------
    void Start()
    {
        Refresh();
    }

    /// <summary>
    /// Rebuilds both lists from the current device counts and resets each selection to "None"
    /// before restoring one. A saved name wins over the default; if the saved name matches no
    /// current device, the selection stays "None" and nothing is connected.
    /// </summary>
    private void Refresh()
    {
        //--------------------------------------------
        // Midi in
        //--------------------------------------------
        midiInCount = MidiInPlugin.GetDeviceCount() + 1;
        selMidiIn = new string[MidiInPlugin.GetDeviceCount() + 1];
        for (int i = 0; i < selMidiIn.Length; i++)
        {
            if (i == 0)
            {
                selMidiIn[i] = "None";
            }
            else
            {
                selMidiIn[i] = MidiInPlugin.GetDeviceName(i - 1);
            }
        }
        selMidiInInt = selMidiInIntTemp = 0;

        if (PlayerPrefs.HasKey("MidiInName"))
        {
            string name = PlayerPrefs.GetString("MidiInName", "None");
            // The loop does not stop at a match, so with duplicate names ConnectDevice runs for
            // each match and the last match becomes the selection.
            for (int i = 1; i < selMidiIn.Length; i++)
            {
                if (selMidiIn[i].Equals(name))
                {
                    MidiInPlugin.ConnectDevice(i - 1);
                    selMidiInIntTemp = i;
                    selMidiInInt = selMidiInIntTemp;
                }
            }

        }
        else
        {
            if (defaultMidiIn >= MidiInPlugin.GetDeviceCount() + 1)
            {
                selMidiInIntTemp = 0;
            }

            // The default is applied only inside the list bounds and never to a "Unity" entry; for
            // example, defaultMidiIn 1 with two devices connects plugin device 0.
            if ((defaultMidiIn > 0) && (defaultMidiIn < selMidiIn.Length))
            {
                if (!selMidiIn[defaultMidiIn].Contains("Unity"))
                {
                    MidiInPlugin.ConnectDevice(defaultMidiIn - 1);
                    selMidiInInt = defaultMidiIn;
                    selMidiInIntTemp = defaultMidiIn;
                }
            }
        }

        //--------------------------------------------
        // Midi out
        //--------------------------------------------
        midiOutCount = MidiOutPlugin.GetDeviceCount() + 1;
        // Output uses the same steps as input: a "None" row, then the saved name or the default.
        selMidiOut = new string[MidiOutPlugin.GetDeviceCount() + 1];
        for (int i = 0; i < selMidiOut.Length; i++)
        {
            if (i == 0)
                selMidiOut[i] = "None";
            else
                selMidiOut[i] = MidiOutPlugin.GetDeviceName(i - 1);
        }
        selMidiOutInt = selMidiOutIntTemp = 0;

        if (PlayerPrefs.HasKey("MidiOutName"))
        {
            string name = PlayerPrefs.GetString("MidiOutName", "None");
            for (int i = 1; i < selMidiOut.Length; i++)
            {
                if (selMidiOut[i].Equals(name))
                {
                    MidiOutPlugin.ConnectDevice(i - 1);
                    selMidiOutIntTemp = i;
                    selMidiOutInt = selMidiOutIntTemp;
                }
            }
        }
        else
        {
            if (defaultMidiOut >= MidiOutPlugin.GetDeviceCount() + 1)
                selMidiOutIntTemp = 0;

            if ((defaultMidiOut > 0) && (defaultMidiOut < selMidiOut.Length))
            {
                if (!selMidiOut[defaultMidiOut].Contains("Unity"))
                {
                    MidiOutPlugin.ConnectDevice(defaultMidiOut - 1);
                    selMidiOutInt = defaultMidiOut;
                    selMidiOutIntTemp = defaultMidiOut;
                }
            }
        }
    }

    void OnDestroy()
    {
        Destroy();
    }

    void OnApplicationQuit()
    {
        Destroy();
    }

    /// <summary>
    /// Finalizers run on the garbage collector thread. Destroy then does nothing when OnDestroy or
    /// OnApplicationQuit has already run.
    /// </summary>
    ~MidiSelection()
    {
        Destroy();
    }

    /// <summary>
    /// Set by the first Destroy call, so later calls from OnDestroy, OnApplicationQuit or the
    /// finalizer return at once.
    /// </summary>
    bool destroyed;

    /// <summary>
    /// Silences output and resets controllers before closing, so no notes hang on the device. Only
    /// the first call closes.
    /// </summary>
    void Destroy()
    {
        if (destroyed)
            return;
        destroyed = true;
        MidiOut.AllSoundOff();
        MidiOut.ResetAllControllers();
        // Each plugin is disconnected before it is closed, and both come after the output has been
        // silenced.
        MidiInPlugin.DisconnectDevice();
        MidiInPlugin.Close();
        MidiOutPlugin.DisconnectDevice();
        MidiOutPlugin.Close();

        midiOutPlugin = null;
        midiInPlugin = null;
    }

}
