// Stand-in for UnityEngine's runtime services: Screen and Application (host settings), Time (moved on
// by EngineLoop; Time.time is read on the thread that runs the frames only), Debug, PlayerPrefs (typed values kept in <persistentDataPath>/PlayerPrefs.json),
// GUI, and the Android bridge, which is reached only on Android and is plain here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        WindowsEditor,
        LinuxEditor,
        OSXEditor,
        Android,
        IPhonePlayer
    }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }

    public static class Time
    {
        private static float _time;

        /// <summary>As in Unity, only the main thread (the one that runs the frames) may read it.</summary>
        public static float time
        {
            get
            {
                if (Thread.CurrentThread != EngineLoop.mainThread)
                    throw new InvalidOperationException("Time.time can only be read on the main thread.");
                return _time;
            }
            internal set { _time = value; }
        }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceivedThreaded;

        public static string persistentDataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");

        /// <summary>The project's Assets folder: Resources and StreamingAssets lie in it.</summary>
        public static string dataPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "Assets");

        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxEditor;

        public static int targetFrameRate { get; set; } = -1;

        /// <summary>Each handler is called on its own: what one throws reaches neither the others nor the caller.</summary>
        internal static void CallLogHandlers(string condition, string stackTrace, LogType type)
        {
            LogCallback handlers = logMessageReceivedThreaded;
            if (handlers == null)
                return;
            foreach (LogCallback handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(condition, stackTrace, type);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(message, Environment.StackTrace, LogType.Log);
        }

        public static void LogError(object message)
        {
            Write(message, Environment.StackTrace, LogType.Error);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(string.Format(format, args), Environment.StackTrace, LogType.Log);
        }

        internal static void Write(object message, string stackTrace, LogType type)
        {
            string condition = message?.ToString() ?? "Null";
            if (type == LogType.Log)
                Console.WriteLine(condition);
            else
                Console.Error.WriteLine(type + ": " + condition);
            Application.CallLogHandlers(condition, stackTrace, type);
        }
    }

    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string loadedFrom;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        public static void SetInt(string key, int value) => Set(key, value);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static void SetString(string key, string value) => Set(key, value);

        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);

        public static bool HasKey(string key) => Values.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            Values.Remove(key);
            Save();
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Save();
        }

        private static void Set(string key, object value)
        {
            Values[key] = value;
            Save();
        }

        /// <summary>A value stored as another type reads as the default, as in Unity.</summary>
        private static T Get<T>(string key, T defaultValue)
        {
            return Values.TryGetValue(key, out object value) && value is T typed ? typed : defaultValue;
        }

        /// <summary>The values in the file under persistentDataPath, read again when that folder changes.</summary>
        private static Dictionary<string, object> Values
        {
            get
            {
                if (loadedFrom == FilePath)
                    return values;
                loadedFrom = FilePath;
                values = new Dictionary<string, object>();
                if (File.Exists(loadedFrom))
                    foreach (var entry in JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(loadedFrom)))
                        values[entry.Key] = Parse(entry.Value);
                return values;
            }
        }

        /// <summary>Writes each value as its type's letter, a colon and its text.</summary>
        private static void Save()
        {
            Dictionary<string, string> file = new Dictionary<string, string>();
            foreach (var entry in values)
                file[entry.Key] = entry.Value switch
                {
                    int i => "i:" + i.ToString(CultureInfo.InvariantCulture),
                    float f => "f:" + f.ToString(CultureInfo.InvariantCulture),
                    _ => "s:" + entry.Value
                };
            Directory.CreateDirectory(Path.GetDirectoryName(loadedFrom));
            File.WriteAllText(loadedFrom, JsonSerializer.Serialize(file));
        }

        private static object Parse(string text)
        {
            string value = text.Substring(2);
            return text[0] switch
            {
                'i' => int.Parse(value, CultureInfo.InvariantCulture),
                'f' => float.Parse(value, CultureInfo.InvariantCulture),
                _ => value
            };
        }
    }

    public class GUIStyle
    {
        public int fontSize;
    }

    public static class GUI
    {
        /// <summary>The text of every label drawn in the last frame's OnGUI, for the host to read.</summary>
        public static List<string> LabelsDrawn { get; } = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style)
        {
            LabelsDrawn.Add(text);
        }
    }

    public class AndroidJavaClass
    {
        public AndroidJavaClass(string className)
        {
        }
    }

    public static class AndroidJNI
    {
        public static int AttachCurrentThread() => 0;
    }
}
