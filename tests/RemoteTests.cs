/*
 * Tests of ResDownloadManager's configuration chain and asset downloads against a FileServer, and
 * of HotUpdateMananger version checks. Publish puts a chain of CSV tables on the server:
 * GroupConfig points to TotalConfig, TotalConfig lists the UIRes and SoundRes tables, and UIRes
 * lists the files, with each entry carrying the MD5 of what it points to. StartChain runs the
 * game's start sequence, and NextStart simulates a restart over the same data folder, so the tests
 * can check what gets downloaded again. Downloads run in the background, so the waits use
 * FramesUntil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using MJGameFramework.CSV;
using MJGameFramework.Download;
using MJGameFrameworkHelper.Download;
using MJGameFrameworkHelper.HotUpdate;
using MJGameFrameworkHelper.Tool;
using UnityEngine;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class RemoteTests : HostTest
    {
        /// <summary>
        /// Each test gets its own server. Dispose closes it before the base class deletes the
        /// folder.
        /// </summary>
        private readonly FileServer server = new FileServer();

        public override void Dispose()
        {
            server.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Lowercase hex MD5, the form written into the Md5 columns.
        /// </summary>
        private static string Md5(byte[] bytes) => Convert.ToHexStringLower(MD5.HashData(bytes));

        /// <summary>Serves GroupConfig, TotalConfig, the UIRes and SoundRes tables, the logo and a zip, all at that version.</summary>
        private void Publish(int version)
        {
            // The files are built leaves first: the logo and zip before UIRes, UIRes and SoundRes
            // before TotalConfig, and TotalConfig before GroupConfig, because each table holds the
            // hashes of what it lists.
            byte[] logo = server.Files["files/logo.txt"] = Text("logo v" + version);
            byte[] pack = server.Files["files/pack.zip"] = Zip(("a.txt", Text("inside v" + version)));
            byte[] ui = server.Files["UIRes.csv"] = Text(
                "ID,Name,Version,DownUrl,FileRoot,SaveRootPath,SaveFileName,Size,Md5,IsUnzip,UnzipPath,IsDeleAfterUnzip\n" +
                "int,string,int,string,string,string,string,long,string,int,string,int\n" +
                $"Version,,{version},{server.Url}FileRoot/,,,,,,,,\n" +
                $"1,logo,{version},logo.txt,files,UIRes,logo.txt,{logo.Length},{Md5(logo)},0,,0\n" +
                $"2,pack,{version},pack.zip,files,UIRes,pack.zip,{pack.Length},{Md5(pack)},1,Unzipped,1\n");
            byte[] sound = server.Files["SoundRes.csv"] = Text($"ID,Name,Version\nVersion,,{version}\n");
            byte[] total = server.Files["TotalConfig.csv"] = Text(
                "ID,Name,Version,DownUrl,SaveRootPath,SaveFileName,Md5\n" +
                $"Version,,{version},,,,\n" +
                $"1,UIRes,{version},{server.Url}UIRes.csv,LocalResConfig,UIRes.csv,{Md5(ui)}\n" +
                $"2,SoundRes,{version},{server.Url}SoundRes.csv,LocalResConfig,SoundRes.csv,{Md5(sound)}\n");
            // The test expects the player to be placed in group A, whose row points to
            // TotalConfig.csv and carries its hash. Group B's file is never served.
            server.Files["GroupConfig.csv"] = Text(
                $"Key,Value,Md5\nRemoteVersion,{version},\nGroupValue,A^1#B^0,\n" +
                $"A,{server.Url}TotalConfig.csv,{Md5(total)}\nB,{server.Url}TotalConfigB.csv,\n");
        }

        /// <summary>The game's start: local tables, then the chain, until ConfigDownloadOverCallback.</summary>
        private ResDownloadManager StartChain(bool waitForTheEnd = true)
        {
            ResDownloadManager res = ResDownloadManager.GetInstance();
            bool over = false;
            res.GroupConfigUrl = server.Url + "GroupConfig.csv";
            res.ConfigDownloadOverCallback = () => over = true;
            // The local backups and local tables are read before the download of GroupConfig
            // starts.
            res.ReadLocalBackupsConfig();
            res.ReadLocalResConfig();
            res.StartDownloadGroupConfig();
            // With false the method returns at once, and the caller waits on its own condition.
            if (waitForTheEnd)
                FramesUntil(() => over);
            return res;
        }

        private void NextStart()
        {
            // The engine restarts while persistentDataPath keeps the earlier downloads.
            // Downloading is turned off again and the request counts start from zero.
            EngineLoop.Reset();
            ResDownloadManager.CanDownloadAsset = false;
            server.Requests.Clear();
        }

        /// <summary>
        /// The first start saves every table and turns asset downloads on. A second start with
        /// nothing changed fetches TotalConfig once but not UIRes. A TotalConfig whose hash no
        /// longer matches GroupConfig leaves the old table in place and downloads off.
        /// </summary>
        [Fact]
        public void ConfigChainDownloadsThePlayersTablesAndReportsWhenAllMatch()
        {
            Publish(1);
            StartChain();
            string data = Application.persistentDataPath;
            Assert.True(File.Exists(Path.Combine(data, "GroupConfigBackups", "GroupConfig.csv")));
            Assert.True(File.Exists(Path.Combine(data, "GroupConfigBackups", "TotalConfig.csv")));
            Assert.True(File.Exists(Path.Combine(data, "LocalResConfig", "UIRes.csv")));
            Assert.True(File.Exists(Path.Combine(data, "LocalResConfig", "SoundRes.csv")));
            Assert.True(ResDownloadManager.CanDownloadAsset);
            Assert.Equal("A", UserFileData.GetInstance().GetStringForKeyExtra("PlayerResGroup"));

            NextStart();
            StartChain();
            Assert.Equal(1, server.RequestsOf("TotalConfig.csv"));
            Assert.Equal(0, server.RequestsOf("UIRes.csv"));
            Assert.Equal("A", UserFileData.GetInstance().GetStringForKeyExtra("PlayerResGroup"));

            NextStart();
            server.Files["TotalConfig.csv"] = Text("ID,Name,Version\nVersion,,2\n");
            ResDownloadManager res = StartChain(false);
            // The changed TotalConfig is fetched three times. The sleep and one more frame let the
            // last response be handled before the checks.
            FramesUntil(() => server.RequestsOf("TotalConfig.csv") == 3);
            Thread.Sleep(300);
            Frames(1);
            Assert.Equal("1", res.ResCsvTable["TotalConfig"]["Version"].GetValue("Version"));
            Assert.False(ResDownloadManager.CanDownloadAsset);
        }

        /// <summary>
        /// Starts a download of one UIRes entry and waits for its finish callback or an error, then
        /// fails the test on any error.
        /// </summary>
        private static void Download(ResDownloadManager res, bool force, DownloadProgressCallBack progress = null, string name = "logo")
        {
            bool done = false;
            string error = null;
            res.DownloadAsset("UIRes", name, (unit, msg) => error = msg, progress, unit => done = true, force);
            FramesUntil(() => done || error != null);
            Assert.Null(error);
        }

        /// <summary>
        /// A first download goes straight into Use_UIRes. A newer version downloaded without force
        /// waits, marked CanUseInUpdate, until ReplaceUseAsset, while a forced download is put in
        /// use at once.
        /// </summary>
        [Fact]
        public void AssetsDownloadIntoUseAndUpdatesWaitUntilReplacedOrForced()
        {
            Publish(1);
            ResDownloadManager res = StartChain();
            res.CreateTwinDir("UIRes");
            string use = Path.Combine(Application.persistentDataPath, "Use_UIRes", "logo.txt");
            long seen = 0;
            // This call has no callbacks and is followed by one that waits. Three requests of
            // logo.txt in total, one per published version, show that the two calls did not fetch
            // the file twice.
            res.DownloadAsset("UIRes", "logo", null, null, null);
            Download(res, false, (unit, cur, all) => seen = cur);
            Assert.Equal("logo v1", File.ReadAllText(use));
            // The progress callback last saw 7 bytes, the length of "logo v1".
            Assert.Equal(7, seen);
            // The key joins the table and asset names, and at version 1 its value is "use_1".
            Assert.Equal("use_1", UserFileData.GetInstance().GetStringForKeyExtra("UIRes_logo"));
            Assert.Equal(AssetState.CanUse, res.GetAssetState("UIRes")["logo"]);
            Assert.Equal(use, res.GetLocalAssetUrl("UIRes")["logo.txt"]);

            Publish(2);
            StartChain();
            Download(res, false);
            Assert.Equal("logo v1", File.ReadAllText(use));
            Assert.Equal(AssetState.CanUseInUpdate, res.GetAssetState("UIRes")["logo"]);
            res.ReplaceUseAsset("UIRes");
            Assert.Equal("logo v2", File.ReadAllText(use));
            Assert.Equal(AssetState.CanUse, res.GetAssetState("UIRes")["logo"]);

            Publish(3);
            StartChain();
            Download(res, true);
            Assert.Equal("logo v3", File.ReadAllText(use));
            Assert.Equal(AssetState.CanUse, res.GetAssetState("UIRes")["logo"]);
            Assert.Equal(3, server.RequestsOf("files/logo.txt"));

            List<string> errors = new List<string>();
            // An empty table name, an unknown asset and an unknown table each report through the
            // error callback.
            res.DownloadAsset("", "logo", (unit, msg) => errors.Add(msg), null, null);
            res.DownloadAsset("UIRes", "nothing", (unit, msg) => errors.Add(msg), null, null);
            res.DownloadAsset("NoTable", "logo", (unit, msg) => errors.Add(msg), null, null);
            Assert.Equal(3, errors.Count);
        }

        /// <summary>
        /// pack.zip is marked to be unzipped into Unzipped and deleted afterward. Its content must
        /// land there and the entry must end as CanUse.
        /// </summary>
        [Fact]
        public void AZipToDeleteAfterUnzipIsUnzippedAndEndsInUse()
        {
            Publish(1);
            ResDownloadManager res = StartChain();
            res.CreateTwinDir("UIRes");
            Download(res, false, null, "pack");
            Assert.Equal("inside v1", File.ReadAllText(Path.Combine(Application.persistentDataPath, "Unzipped", "a.txt")));
            Assert.Equal(AssetState.CanUse, res.GetAssetState("UIRes")["pack"]);
        }

        /// <summary>
        /// DllVersion is keyed by "HotUpdateTest". A table row HotUpdateTest_0 leaves the entry
        /// done with LoadType 1, while HotUpdateTest_2 sets LoadType 2, clears IsDone and becomes
        /// the DllName, and Other_5 does not affect the entry.
        /// </summary>
        [Fact]
        public void HotUpdateMarksNewerDllsAndLoadsThemOnceReady()
        {
            HotUpdateMananger hot = HotUpdateMananger.GetInstance();
            HotUpdateMananger.HotDllInfo info = hot.DllVersion["HotUpdateTest"];
            hot.CheckDllVersion(CSVTable.CreateTable("HotUpdate", "ID,Name\nint,string\nVersion,\n1,HotUpdateTest_0\n"));
            Assert.Equal(1, info.LoadType);
            Assert.True(info.IsDone);

            hot.CheckDllVersion(CSVTable.CreateTable("HotUpdate", "ID,Name\nint,string\nVersion,\n1,Other_5\n2,HotUpdateTest_2\n"));
            Assert.Equal(2, info.LoadType);
            Assert.False(info.IsDone);
            Assert.Equal("HotUpdateTest_2", info.DllName);

            // LoadAssembly does nothing while IsDone is false. Once IsDone is set, it loads the
            // file at Path as a new assembly with the same full name, not the instance already
            // loaded.
            info.Path = typeof(CSVTable).Assembly.Location;
            hot.LoadAssembly();
            Assert.Null(info.HotUpdateAssembly);
            info.IsDone = true;
            hot.LoadAssembly();
            Assert.Equal(typeof(CSVTable).Assembly.FullName, info.HotUpdateAssembly.FullName);
            Assert.NotSame(typeof(CSVTable).Assembly, info.HotUpdateAssembly);
        }
    }
}
