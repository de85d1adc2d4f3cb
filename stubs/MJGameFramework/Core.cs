// Stand-in for the framework's core (MJGameFramework.Core): MonoSingleton<T> and the string and
// folder helpers that the scripts call. Written from their callers.
using System;
using System.IO;
using UnityEngine;

namespace MJGameFramework.Core
{
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        private static T _instance;

        /// <summary>Makes a GameObject named after T holding the component, and calls Init once.</summary>
        public static T GetInstance()
        {
            if (_instance == null)
            {
                _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                _instance.Init();
            }
            return _instance;
        }

        protected virtual void Init()
        {
        }

        protected virtual void OnDestroy()
        {
            if (_instance == this)
                _instance = null;
        }
    }

    public static class Extensions
    {
        public static string DateTimeNowToString(string format)
        {
            return DateTime.Now.ToString(format);
        }

        public static int IntParse(this string str)
        {
            return int.Parse(str);
        }

        public static bool IntTryParse(string str, out int value)
        {
            return int.TryParse(str, out value);
        }

        /// <summary>Deletes the folder with all it holds.</summary>
        public static void DelectDir(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
    }

    /// <summary>The ref forms: the value is kept when the text is no number.</summary>
    public static class TryParseExtensions
    {
        public static bool IntTryParse(this string str, ref int value)
        {
            if (!int.TryParse(str, out int parsed))
                return false;
            value = parsed;
            return true;
        }

        public static bool LongTryParse(this string str, ref long value)
        {
            if (!long.TryParse(str, out long parsed))
                return false;
            value = parsed;
            return true;
        }
    }
}
