/*
 * Base class for every test class here. Tests share static engine state such as EngineLoop, Screen
 * and the Application paths, which is why the assembly attribute turns parallel runs off. The
 * constructor resets EngineLoop, sets a 1080x1920 screen, points persistentDataPath and dataPath
 * into a fresh temp folder, selects built bundles, turns off asset downloading and collects every
 * log message. Dispose unhooks the log handler, resets the engine again and deletes the folder.
 * The helpers step frames, write files, zip bundles, build WAV data and read AudioHelper's private
 * effect list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using MJGameFrameworkHelper.AssetHelper;
using MJGameFrameworkHelper.Download;
using MJGameFrameworkHelper.Tool;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MJGameFrameworkHelper.Tests
{
    /// <summary>Gives each test a fresh engine and its own folders, so PlayerPrefs start empty.</summary>
    public abstract class HostTest : IDisposable
    {
        /// <summary>
        /// A new GUID for each test instance keeps each test's files apart.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "mjgfh-" + Guid.NewGuid().ToString("N"));
        protected readonly List<string> Logs = new List<string>();

        protected HostTest()
        {
            EngineLoop.Reset();
            Screen.width = 1080;
            Screen.height = 1920;
            Application.persistentDataPath = Path.Combine(Root, "data");
            Application.dataPath = Path.Combine(Root, "project", "Assets");
            Directory.CreateDirectory(Application.persistentDataPath);
            AssetManager.CurPlayMode = AssetManager.PlayMode.UseExistingBuild;
            ResDownloadManager.CanDownloadAsset = false;
            // The threaded event also delivers messages logged from other threads, which the
            // exception tests depend on.
            Application.logMessageReceivedThreaded += Capture;
        }

        public virtual void Dispose()
        {
            Application.logMessageReceivedThreaded -= Capture;
            EngineLoop.Reset();
            Directory.Delete(Root, true);
        }

        private void Capture(string condition, string stackTrace, LogType type)
        {
            Logs.Add(condition);
        }

        /// <summary>
        /// Each frame advances 1/60 s, so 60 frames make one second of game time.
        /// </summary>
        protected static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                EngineLoop.RunFrame(1f / 60);
        }

        /// <summary>Runs frames in real time until done holds, for 20 s at most.</summary>
        protected static void FramesUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end)
            {
                // Real time passes between frames so that background HTTP work can finish.
                EngineLoop.RunFrame(1f / 60);
                Thread.Sleep(5);
            }
            Assert.True(done(), "timed out");
        }

        protected static string WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>A bundle: a zip archive of asset files at StreamingAssets/fileName/bundleName.</summary>
        protected static string WriteBundle(string fileName, string bundleName, params (string name, byte[] bytes)[] assets)
        {
            string path = Path.Combine(Application.streamingAssetsPath, fileName, bundleName);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Zip(assets));
            return path;
        }

        /// <summary>A zip archive of these files.</summary>
        protected static byte[] Zip(params (string name, byte[] bytes)[] files)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps the stream usable after the archive is disposed. The archive has to
            // be disposed before ToArray so that its central directory gets written.
            using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                foreach (var file in files)
                    using (Stream s = zip.CreateEntry(file.name).Open())
                        s.Write(file.bytes);
            return ms.ToArray();
        }

        /// <summary>The effects that AudioHelper keeps playing.</summary>
        protected static List<AudioSource> Effects(AudioHelper audio)
        {
            // Reads the private field _effectAudio by reflection.
            return (List<AudioSource>)typeof(AudioHelper).GetField("_effectAudio", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(audio);
        }

        protected static byte[] Text(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>A silent 8 kHz, 8-bit mono WAV file of that many seconds.</summary>
        protected static byte[] Wav(float seconds)
        {
            // One byte per mono sample at 8000 samples a second, so 0.1 s gives 800 data bytes.
            int data = (int)(8000 * seconds);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is the 36 header bytes that follow it plus the data.
            w.Write(36 + data);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            // A 16-byte fmt chunk: PCM format 1, one channel, 8000 Hz, a byte rate of 8000, a
            // block align of 1 and 8 bits per sample.
            w.Write(16);
            w.Write((short)1);
            w.Write((short)1);
            w.Write(8000);
            w.Write(8000);
            w.Write((short)1);
            w.Write((short)8);
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data);
            w.Write(new byte[data]);
            return ms.ToArray();
        }
    }
}
