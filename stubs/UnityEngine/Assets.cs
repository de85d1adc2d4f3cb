// Stand-in for UnityEngine's assets (TextAsset, Sprite, SpriteAtlas, AudioClip, Resources). An
// asset is made from a plain file: see the README for the file forms. Art is a blank placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine.U2D;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public class Sprite : Object
    {
    }

    public class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Loads the file at path (no extension) under Assets/Resources; null when absent.</summary>
        public static T Load<T>(string path) where T : Object
        {
            string full = Path.Combine(Application.dataPath, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir))
                return null;
            foreach (string file in Directory.GetFiles(dir))
                if (Path.GetFileNameWithoutExtension(file) == Path.GetFileName(full) && AssetFileReader.Create(file, File.ReadAllBytes(file)) is T asset)
                    return asset;
            return null;
        }
    }

    /// <summary>Turns a file into the stand-in asset it stands for, by its extension.</summary>
    internal static class AssetFileReader
    {
        internal static Object Create(string fileName, byte[] bytes)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            switch (Path.GetExtension(fileName).ToLowerInvariant())
            {
                case ".wav":
                case ".mp3":
                case ".ogg":
                    return new AudioClip { name = name, length = WavLength(bytes) };
                case ".png":
                case ".jpg":
                    return new Sprite { name = name };
                case ".spriteatlas":
                    return new SpriteAtlas(name, SubSprites(bytes));
                case ".prefab":
                    return new GameObject(name);
                default:
                    return new TextAsset { name = name, text = Encoding.UTF8.GetString(bytes) };
            }
        }

        /// <summary>The sprites that an atlas or a sheet holds: one name a line of its text.</summary>
        internal static Sprite[] SubSprites(byte[] bytes)
        {
            List<Sprite> sprites = new List<Sprite>();
            foreach (string line in Encoding.UTF8.GetString(bytes).Split('\n'))
                if (line.Trim().Length > 0)
                    sprites.Add(new Sprite { name = line.Trim() });
            return sprites.ToArray();
        }

        /// <summary>Seconds of sound from a RIFF/WAVE header: the data chunk's size over the byte rate.</summary>
        private static float WavLength(byte[] bytes)
        {
            if (bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                return 0f;
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= bytes.Length;)
            {
                string id = Encoding.ASCII.GetString(bytes, pos, 4);
                int size = BitConverter.ToInt32(bytes, pos + 4);
                if (id == "fmt " && pos + 16 <= bytes.Length)
                    byteRate = BitConverter.ToInt32(bytes, pos + 16);
                else if (id == "data")
                    return byteRate > 0 ? (float)size / byteRate : 0f;
                pos += 8 + size + (size & 1);
            }
            return 0f;
        }
    }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        private readonly Sprite[] sprites;

        internal SpriteAtlas(string name, Sprite[] sprites)
        {
            this.name = name;
            this.sprites = sprites;
        }

        /// <summary>The named sprite, or null when the atlas does not hold it.</summary>
        public Sprite GetSprite(string name)
        {
            return Array.Find(sprites, s => s.name == name);
        }
    }
}
