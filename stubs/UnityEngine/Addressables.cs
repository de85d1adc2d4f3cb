// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets,
// UnityEngine.ResourceManagement.AsyncOperations), plain, on folders of this machine: the content is
// a folder the host sets; a key names a file there (by its name without extension) or a folder (a
// label: every file in it); the local cache is a folder under persistentDataPath. A download
// finishes on the next frame, when its Completed handlers are called; every other operation is
// finished when it is returned. Each load makes its own asset, which releasing its handle unloads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public struct DownloadStatus
    {
        public float Percent { get; internal set; }
    }

    internal sealed class Operation
    {
        /// <summary>The operations that finish on the next frame.</summary>
        internal static readonly List<Operation> pending = new List<Operation>();

        internal AsyncOperationStatus status;
        internal object result;
        internal bool valid = true;
        internal Func<bool> work;
        internal Action completed;

        /// <summary>Runs the work of each pending operation, which tells if it succeeded, then its handlers.</summary>
        internal static void FinishPending()
        {
            foreach (Operation op in pending.ToArray())
            {
                pending.Remove(op);
                op.status = op.work() ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
                op.completed?.Invoke();
            }
        }
    }

    public struct AsyncOperationHandle : IEnumerator
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op)
        {
            this.op = op;
        }

        public AsyncOperationStatus Status => op.status;
        public bool IsDone => op.status != AsyncOperationStatus.None;
        public bool IsValid() => op != null && op.valid;
        public DownloadStatus GetDownloadStatus() => new DownloadStatus { Percent = IsDone ? 1f : 0f };

        /// <summary>The handler is called when the operation finishes, at once when it is finished already.</summary>
        public event Action<AsyncOperationHandle> Completed
        {
            add
            {
                AsyncOperationHandle handle = this;
                if (IsDone)
                    value(handle);
                else
                    op.completed += () => value(handle);
            }
            remove { }
        }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }

    public struct AsyncOperationHandle<T> : IEnumerator
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op)
        {
            this.op = op;
        }

        public AsyncOperationStatus Status => op.status;
        public T Result => op.result is T result ? result : default;
        public bool IsDone => op.status != AsyncOperationStatus.None;
        public bool IsValid() => op != null && op.valid;
        public Task<T> Task => System.Threading.Tasks.Task.FromResult(Result);

        public event Action<AsyncOperationHandle<T>> Completed
        {
            add { value(this); }
            remove { }
        }

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) => new AsyncOperationHandle(handle.op);

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The folder that holds the content (host setting).</summary>
        public static string ContentPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "AddressableContent");

        private static string CachePath => Path.Combine(Application.persistentDataPath, "AddressablesCache");

        /// <summary>Bytes of the key's files not yet in the cache; Failed, with 0, for a key that names nothing.</summary>
        public static AsyncOperationHandle<long> GetDownloadSizeAsync(string key)
        {
            return GetDownloadSizeAsync(new[] { key });
        }

        public static AsyncOperationHandle<long> GetDownloadSizeAsync(IEnumerable<string> keys)
        {
            HashSet<string> files = Resolve(keys);
            long size = 0;
            foreach (string file in files ?? new HashSet<string>())
                if (!File.Exists(CacheFile(file)))
                    size += new FileInfo(file).Length;
            return new AsyncOperationHandle<long>(Done(files != null, size));
        }

        /// <summary>Copies the key's files into the cache on the next frame; fails for a key that names nothing then.</summary>
        public static AsyncOperationHandle DownloadDependenciesAsync(string key)
        {
            Operation op = new Operation();
            op.work = () =>
            {
                HashSet<string> files = Resolve(new[] { key });
                foreach (string file in files ?? new HashSet<string>())
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(CacheFile(file)));
                    File.Copy(file, CacheFile(file), true);
                }
                return files != null;
            };
            Operation.pending.Add(op);
            return new AsyncOperationHandle(op);
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(string key) where T : Object
        {
            string file = FindFile(key);
            T asset = file == null ? null : AssetFileReader.Create(file, File.ReadAllBytes(file)) as T;
            return new AsyncOperationHandle<T>(Done(asset != null, asset));
        }

        /// <summary>Ends the handle; the asset that a load made is unloaded with it.</summary>
        public static void Release(AsyncOperationHandle handle)
        {
            handle.op.valid = false;
            Object.Destroy(handle.op.result as Object);
        }

        public static void ReleaseInstance(AsyncOperationHandle handle)
        {
            Release(handle);
        }

        private static Operation Done(bool succeeded, object result)
        {
            return new Operation { status = succeeded ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed, result = result };
        }

        private static string CacheFile(string file)
        {
            return Path.Combine(CachePath, Path.GetRelativePath(ContentPath, file));
        }

        /// <summary>The files that the keys name, each once; null when a key names nothing.</summary>
        private static HashSet<string> Resolve(IEnumerable<string> keys)
        {
            HashSet<string> files = new HashSet<string>();
            foreach (string key in keys)
            {
                string folder = Path.Combine(ContentPath, key);
                string file = FindFile(key);
                if (file != null)
                    files.Add(file);
                else if (!string.IsNullOrEmpty(key) && Directory.Exists(folder))
                    files.UnionWith(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
                else
                    return null;
            }
            return files;
        }

        private static string FindFile(string key)
        {
            if (string.IsNullOrEmpty(key) || !Directory.Exists(ContentPath))
                return null;
            foreach (string file in Directory.GetFiles(ContentPath, "*", SearchOption.AllDirectories))
                if (Path.GetFileNameWithoutExtension(file) == key)
                    return file;
            return null;
        }
    }
}
