// Stand-in for the Unity engine, which these machines lack: only what the scripts call, and what a
// host (example/, tests/) needs to play the engine's part. It loads no scenes and renders nothing:
// the GUI calls write what they draw into GUI.lines, and a host hands in one click a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = string.Empty;

        public static implicit operator bool(Object aObject)
        {
            return aObject != null;
        }

        // Keeps an object across scene loads. The stand-in loads no scenes, so there is nothing to do.
        public static void DontDestroyOnLoad(Object aTarget)
        {
        }
    }

    public class GameObject : Object
    {
        const BindingFlags Methods = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Does not call Awake, so that the host can set fields first and send Awake itself.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        /// <summary>
        /// Calls the method of that name on each component, private ones included, as Unity does.
        /// </summary>
        public void SendMessage(string methodName, params object[] values)
        {
            foreach (Component component in components.ToArray())
            {
                MethodInfo method = component.GetType().GetMethod(methodName, Methods, null,
                        Array.ConvertAll(values, v => v.GetType()), null);
                if (method != null)
                    method.Invoke(component, values);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class MonoBehaviour : Component
    {
        static readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        /// <summary>
        /// Finds the coroutine method by name, as Unity does, and runs it to its first yield.
        /// </summary>
        public void StartCoroutine(string methodName, object value)
        {
            IEnumerator routine = (IEnumerator)GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, new[] { value });
            if (routine.MoveNext())
                coroutines.Add(routine);
        }

        /// <summary>
        /// Called by the host once a frame: moves on each started coroutine that is not waiting.
        /// </summary>
        public static void StepCoroutines()
        {
            foreach (IEnumerator routine in coroutines.ToArray())
            {
                WaitForSeconds wait = routine.Current as WaitForSeconds;
                if ((wait == null || wait.Done) && !routine.MoveNext())
                    coroutines.Remove(routine);
            }
        }
    }

    public class WaitForSeconds
    {
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }

        public bool Done
        {
            get { return clock.Elapsed.TotalSeconds >= seconds; }
        }
    }

    /// <summary>
    /// Kept in memory for the run.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public static string GetString(string key, string defaultValue)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }

        public static void DeleteAll()
        {
            values.Clear();
        }
    }

    public class TextAsset : Object
    {
        public readonly byte[] bytes;

        public TextAsset(byte[] bytes)
        {
            this.bytes = bytes;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// The TextAsset read from Resources/path.bytes under the working folder, or null.
        /// </summary>
        public static Object Load(string path)
        {
            string file = Path.Combine("Resources", path + ".bytes");
            if (!File.Exists(file))
                return null;
            return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color yellow
        {
            get { return new Color(1f, 0.92f, 0.016f, 1f); }
        }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Screen
    {
        public static int width = 1024;
        public static int height = 768;
    }

    public class GUISkin : Object
    {
    }

    public class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static GUISkin skin;
        public static int depth;

        /// <summary>
        /// What this frame's calls drew, one line each. The host clears and prints it.
        /// </summary>
        public static readonly List<string> lines = new List<string>();

        /// <summary>
        /// The host's click for this frame: a button's caption, or a list's label and an entry, as
        /// in "MIDI OUT: Synth B".
        /// </summary>
        public static string click;

        public static void Box(Rect position, string text)
        {
            lines.Add("========" + text);
        }

        public static bool Button(Rect position, string text)
        {
            lines.Add("[" + text + "]");
            return click == text;
        }
    }

    public static class GUILayout
    {
        static string label = string.Empty;

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void Label(string text)
        {
            label = text.Trim();
            GUI.lines.Add(label);
        }

        public static int SelectionGrid(int selected, string[] texts, int xCount, string style, params GUILayoutOption[] options)
        {
            // Drawn with the selection handed in; a click shows at the next frame, as in Unity.
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
            {
                GUI.lines.Add((i == selected ? "(x) " : "( ) ") + texts[i]);
                if (GUI.click == label + ": " + texts[i])
                    result = i;
            }
            return result;
        }

        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption();
        }
    }
}
