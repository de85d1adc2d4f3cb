// Stand-in for the framework's asset bundles (MJGameFramework.AssetHelper). A bundle is a zip archive
// of asset files at StreamingAssets/<fileName>/<bundleName>; an asset in it is found by its file name
// without extension. Written from the callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using MJGameFramework.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace MJGameFramework.AssetHelper
{
    public delegate void DelegateLoadComplete(string abName);

    public class ABInfo : MonoSingleton<ABInfo>
    {
    }

    public static class PathTools
    {
        public static void DecryptFull(byte[] data)
        {
            throw new NotSupportedException("The framework's cipher is not served here: encrypted tables cannot be read.");
        }
    }

    public class SingleABLoader
    {
        private readonly string abNameFullPath;
        private readonly DelegateLoadComplete loadComplete;
        private Dictionary<string, (string file, byte[] bytes)> entries;
        private readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        public SingleABLoader(string abNameFullPath, DelegateLoadComplete loadComplete)
        {
            this.abNameFullPath = abNameFullPath;
            this.loadComplete = loadComplete;
        }

        internal bool IsLoaded => entries != null;

        /// <summary>Reads the bundle file a frame later, then calls loadComplete.</summary>
        public IEnumerator LoadAssetBundleLocalAsync()
        {
            yield return null;
            LoadAssetBundleLocalSync();
        }

        public void LoadAssetBundleLocalSync()
        {
            Dictionary<string, (string, byte[])> read = new Dictionary<string, (string, byte[])>();
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(Application.streamingAssetsPath, abNameFullPath)))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (MemoryStream ms = new MemoryStream())
                    {
                        entry.Open().CopyTo(ms);
                        read[Path.GetFileNameWithoutExtension(entry.Name)] = (entry.Name, ms.ToArray());
                    }
                }
            }
            entries = read;
            loadComplete?.Invoke(abNameFullPath);
        }

        /// <summary>The named asset; null with an error log when the bundle does not hold it.</summary>
        internal T LoadResource<T>(string objectName, bool isCache) where T : Object
        {
            if (cache.TryGetValue(objectName, out Object cached) && cached is T hit)
                return hit;
            if (!entries.TryGetValue(objectName, out var entry) || !(AssetFileReader.Create(entry.file, entry.bytes) is T asset))
            {
                Debug.LogError("LoadResource err " + abNameFullPath + " " + objectName);
                return null;
            }
            if (isCache)
                cache[objectName] = asset;
            return asset;
        }

        /// <summary>The sprite objectName among the sub-assets of subAssetsName.</summary>
        public T LoadResourceFromAssetBundleSubAsset<T>(string subAssetsName, string objectName, bool isCache) where T : Object
        {
            string key = subAssetsName + "/" + objectName;
            if (cache.TryGetValue(key, out Object cached) && cached is T hit)
                return hit;
            if (!entries.TryGetValue(subAssetsName, out var entry))
                return null;
            T sprite = Array.Find(AssetFileReader.SubSprites(entry.bytes), s => s.name == objectName) as T;
            if (isCache && sprite != null)
                cache[key] = sprite;
            return sprite;
        }
    }

    public class AssetBundleMgr : MonoSingleton<AssetBundleMgr>
    {
        private readonly Dictionary<string, SingleABLoader> loaders = new Dictionary<string, SingleABLoader>();

        /// <summary>Loads fileName/bundleName over frames, then calls back with that name; at once when loaded.</summary>
        public IEnumerator LoadAssetBundlePack(string fileName, string bundleName, DelegateLoadComplete loadAllCompleteHandle)
        {
            string abName = fileName + "/" + bundleName;
            if (!loaders.TryGetValue(abName, out SingleABLoader loader) || !loader.IsLoaded)
            {
                loader = new SingleABLoader(abName, null);
                loaders[abName] = loader;
                yield return loader.LoadAssetBundleLocalAsync();
            }
            loadAllCompleteHandle?.Invoke(abName);
        }

        public IEnumerator LoadAssetBundlePackEx(string fileName, string bundleName, DelegateLoadComplete loadAllCompleteHandle)
        {
            return LoadAssetBundlePack(fileName, bundleName, loadAllCompleteHandle);
        }

        /// <summary>The loader of a bundle, which is read at once when it is not loaded yet.</summary>
        public SingleABLoader GetSingleABLoader(string fileName, string bundleName)
        {
            string abName = fileName + "/" + bundleName;
            if (!loaders.TryGetValue(abName, out SingleABLoader loader) || !loader.IsLoaded)
            {
                loader = new SingleABLoader(abName, null);
                loader.LoadAssetBundleLocalSync();
                loaders[abName] = loader;
            }
            return loader;
        }

        public T LoadResource<T>(string fileName, string bundleName, string objectName, bool ifCache) where T : Object
        {
            return GetSingleABLoader(fileName, bundleName).LoadResource<T>(objectName, ifCache);
        }

        /// <summary>Unloads every bundle of that folder, so that the next load reads the file again.</summary>
        public void DisposeAllAssets(string fileName, bool unloadAllLoadedObjects)
        {
            foreach (string abName in new List<string>(loaders.Keys))
                if (abName.StartsWith(fileName + "/"))
                    loaders.Remove(abName);
        }
    }
}
