// Stand-in for the Unity editor's AssetDatabase (UnityEditor): reads assets from the project folder,
// the folder that holds Application.dataPath, in the plain file forms of the README.
using System.IO;
using UnityEngine;

namespace UnityEditor
{
    public static class AssetDatabase
    {
        /// <summary>The asset at a path such as Assets/GameRes/ui/logo.prefab; null when absent.</summary>
        public static T LoadAssetAtPath<T>(string assetPath) where T : Object
        {
            string file = FullPath(assetPath);
            return File.Exists(file) ? AssetFileReader.Create(file, File.ReadAllBytes(file)) as T : null;
        }

        /// <summary>The sprites that a sheet holds.</summary>
        public static Object[] LoadAllAssetsAtPath(string assetPath)
        {
            string file = FullPath(assetPath);
            return File.Exists(file) ? AssetFileReader.SubSprites(File.ReadAllBytes(file)) : new Object[0];
        }

        private static string FullPath(string assetPath)
        {
            return Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Application.dataPath)), assetPath);
        }
    }
}
