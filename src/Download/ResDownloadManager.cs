/*
 * Keeps remote configuration tables and downloadable resources in step with a server, and records
 * each resource's local state. StartDownloadGroupConfig starts a chain. It fetches GroupConfig,
 * then the TotalConfig row picked by the player's weighted group, then every sub-table whose
 * version differs from the loaded copy. GroupConfig and TotalConfig replace their backups only
 * when newer, and everything accepted is loaded into ResCsvTable. Once every sub-table version
 * matches TotalConfig, CanDownloadAsset turns on and ConfigDownloadOverCallback fires.
 * DownloadAsset reads a "prefix_version" string stored in UserFileData and either finishes at once
 * or queues a download into an Update_ folder. Update starts queued config and asset downloads one
 * of each at a time, and the completion callbacks move files into the matching Use_ folder.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System;
using MJGameFramework.Core;
using MJGameFramework.CSV;
using MJGameFramework.Download;
using MJGameFrameworkHelper.Core;
using MJGameFrameworkHelper.SDK;
using MJGameFrameworkHelper.Tool;


namespace MJGameFrameworkHelper.Download
{
    /// <summary>
    /// 管理远程下载资源
    /// 下载config分表数据
    /// </summary>
    public class ResDownloadManager : MonoSingleton<ResDownloadManager>
    {

        /// <summary>
        /// 清单地址
        /// </summary>
        public string GroupConfigUrl = "https://cdn.example/config_dev/game/Platform/ResDownloadManager/GroupConfig.csv";
        /// <summary>
        /// Sub-table DownloadUnits waiting for Update to start them; only one is in flight at a
        /// time, guarded by configIsDownloading.
        /// </summary>
        Queue configQueue = new Queue();
        /// <summary>
        /// Resource DownloadUnits queued by DownloadAsset; Update takes them only after
        /// CanDownloadAsset is true, one at a time under assetIsDownloading.
        /// </summary>
        Queue assetQueue = new Queue();
        /// <summary>
        /// 下载资源存储路径
        /// </summary>
        string rootPath;
        /// <summary>
        /// Each resource config gets two sibling folders under rootPath: Use_&lt;config&gt; holds
        /// the files in use, and Update_&lt;config&gt; receives fresh downloads that may be held
        /// there until swapped in.
        /// </summary>
        const string DIR_USE_PREFIX = "Use_";
        const string DIR_UPDATE_PREFIX = "Update_";
        //PlayerPrefs value前缀
        const string VALUE_RES_VERSION_NONE = "none_";
        /// <summary>
        /// Stored state values are one of these prefixes followed by a version, e.g. "use_" + 3 is
        /// "use_3"; readers split on '_' and take parts 0 and 1, so the prefix's own trailing
        /// underscore is the separator.
        /// </summary>
        const string VALUE_RES_VERSION_DOWNLOADING = "downloading_";
        const string VALUE_RES_VERSION_UPDATE = "update_";
        const string VALUE_RES_VERSION_USE = "use_";
        /// <summary>
        /// UserFileData key holding the player's chosen resource group, written by
        /// SetPlayerResGroup and reused while GroupConfig still lists it.
        /// </summary>
        const string PLAYER_GROUP_KEY = "PlayerResGroup";

        /// <summary>
        /// Set by Update when a sub-table download starts and cleared by DConfigErrorCallBack or
        /// DConfigCompleteCallBack; while true no further sub-table is started.
        /// </summary>
        bool configIsDownloading;
        /// <summary>
        /// Set by Update when an asset download starts and cleared by the asset error or complete
        /// callback.
        /// </summary>
        bool assetIsDownloading;
        /// <summary>
        /// 资源下载完成回调
        /// </summary>
        Dictionary<string, DownloadAssetCallback> assetCallbackDic = new Dictionary<string, DownloadAssetCallback>();
        /// <summary>
        /// Folder holding the accepted GroupConfig and TotalConfig copies, which each fresh
        /// download is compared against by version.
        /// </summary>
        public const string DIR_GROUP_TOTAL_BACKUP = "GroupConfigBackups";
        /// <summary>
        /// Folder read by ReadLocalResConfig and by DConfigCompleteCallBack, which load sub-tables
        /// from it by name.
        /// </summary>
        public const string DIR_LOCAL_RES_CONFIG = "LocalResConfig";

        /// <summary>
        /// 版本文件名
        /// </summary>
        public const string GroupConfigName = "GroupConfig";
        /// <summary>
        /// 大版本/总清单文件名
        /// </summary>
        public const string TotalConfigName = "TotalConfig";

        /// <summary>
        /// 远程下载临时路径
        /// </summary>
        public const string RemoteTempDir = "RemoteTempDir";

        /// <summary>
        /// 校验分表和总表版本是否匹配
        /// </summary>
        public static bool CanDownloadAsset = false;

        /// <summary>
        /// 下载完成回调
        /// </summary>
        public Action ConfigDownloadOverCallback = null;

        public const string EXCSV = ".csv";
        /// <summary>
        /// 远程res配置
        /// </summary>
        public Dictionary<string, CSVTable> ResCsvTable = new Dictionary<string, CSVTable>();
        /// <summary>
        /// 资源真实路径，key：文件名，value：具体路径
        /// </summary>
        public Dictionary<string, string> AssetUrlDic = new Dictionary<string, string>();

        const string TAG = "ResDownloadManager";
        /// <summary>
        /// Runs once when the singleton is created. The URL rewrite substitutes "android" for the
        /// "Platform" segment and "config" for "config_dev". rootPath must be set here because
        /// every other path in the class is combined from it.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            GroupConfigUrl = GroupConfigUrl.Replace("Platform", "android");
            GroupConfigUrl = GroupConfigUrl.Replace("config_dev", "config");
            rootPath = SdkTool4MJ.GetInstance().GetInternalPath();
            // Only the two shared folders are made here; the per-config Use_/Update_ pairs come
            // from CreateTwinDir.
            CreateAloneDir(DIR_GROUP_TOTAL_BACKUP);
            CreateAloneDir(DIR_LOCAL_RES_CONFIG);
        }

        /// <summary>
        /// Creates a single folder under rootPath if it is absent.
        /// </summary>
        void CreateAloneDir(string dirName)
        {
            string path = Path.Combine(rootPath, dirName);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        //创建双份资源目录
        public void CreateTwinDir(string dirName)
        {
            // For a config "Skin" this makes Use_Skin and Update_Skin. DownloadAsset and
            // ReplaceUseAsset move files between these two folders, and File.Move into a missing
            // folder throws.
            string subDir = DIR_USE_PREFIX + dirName;
            string path = Path.Combine(rootPath, subDir);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            subDir = DIR_UPDATE_PREFIX + dirName;
            string update_path = Path.Combine(rootPath, subDir);
            if (!Directory.Exists(update_path))
            {
                Directory.CreateDirectory(update_path);
            }
        }

        /// <summary>
        /// 用更新目录文件替换使用目录
        /// </summary>
        public void ReplaceUseAsset(string dirName)
        {
            //Use目录
            string subDir = DIR_USE_PREFIX + dirName;
            string use_path = Path.Combine(rootPath, subDir);
            //Update目录
            string subDir2 = DIR_UPDATE_PREFIX + dirName;
            string update_path = Path.Combine(rootPath, subDir2);
            // Without the config's table, saved file names cannot be mapped back to resource Names
            // for the state keys, so nothing is moved.
            if (!ResCsvTable.ContainsKey(dirName))
            {
                return;
            }
            if (!Directory.Exists(use_path) || !Directory.Exists(update_path))
            {
                return;
            }
            //获取文件列表
            DirectoryInfo direction = new DirectoryInfo(update_path);
            //遍历文件列表
            FileInfo[] files = direction.GetFiles();
            if (files == null || files.Length < 1)
            {
                return;
            }
            // Every file in Update_ is promoted, overwriting any same-named file in Use_. Names
            // containing ".temp" are skipped; these match the savePath + ".temp" companions that
            // DownloadAsset clears.
            foreach (var file in files)
            {
                if (file.Name.Contains(".temp"))
                {
                    continue;
                }
                // The state key is "<config>_<Name>", so the saved file name is mapped back to its
                // row's Name; e.g. SaveFileName "hero.ab" in a row named Hero under config Skin
                // gives key "Skin_Hero".
                string name = GetNameBySaveFileName(dirName, file.Name);
                string key = dirName + "_" + name;
                string path = Path.Combine(update_path, file.Name);
                string path2 = Path.Combine(use_path, file.Name);
                if (File.Exists(path))
                {
                    if (File.Exists(path2))
                    {
                        File.Delete(path2);
                    }
                    File.Move(path, path2);
                    // The stored version is kept and only the prefix rewritten, e.g. "update_5"
                    // becomes "use_5". With no stored value the default "none_0" yields "use_0".
                    int version = MonoSingleton<UserFileData>.GetInstance().GetStringForKeyExtra(key, VALUE_RES_VERSION_NONE + 0)
                           .Split('_')[1].IntParse();
                    string value = VALUE_RES_VERSION_USE + version;
                    MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(key, value);
                }
            }
        }

        /// <summary>
        /// Scans the table's data rows for the one whose SaveFileName equals the given name and
        /// returns that row's Name, or null if no row matches. ResCsvTable must already hold the
        /// table, or the dictionary indexer throws.
        /// </summary>
        string GetNameBySaveFileName(string table, string saveFileName)
        {
            foreach (var item in ResCsvTable[table].DataObjDic)
            {
                // Rows keyed "int" and "Version" are not resource entries; every scan of these
                // tables skips them.
                if (item.Key == "int" || item.Key == "Version")
                {
                    continue;
                }
                string s = item.Value.GetValue("SaveFileName");
                if (saveFileName == s)
                {
                    return item.Value.GetValue("Name");
                }
            }
            return null;
        }

        /// <summary>
        /// Loads every CSV in the backup folder into ResCsvTable. The download completion callbacks
        /// compare new files against these entries, and without them they accept whatever was
        /// downloaded.
        /// </summary>
        public void ReadLocalBackupsConfig(string dirName = DIR_GROUP_TOTAL_BACKUP)
        {
            string dir_path = Path.Combine(rootPath, dirName);
            if (!Directory.Exists(dir_path))
            {
                return;
            }
            //获取文件列表
            DirectoryInfo direction = new DirectoryInfo(dir_path);
            //遍历文件列表
            FileInfo[] files = direction.GetFiles();
            if (files == null || files.Length < 1)
            {
                return;
            }
            foreach (var file in files)
            {
                if (file.Name.Contains(".temp"))
                {
                    continue;
                }
                if (!file.Name.Contains(EXCSV))
                {
                    continue;
                }
                // The key is the text before the first dot; LoadCSV rebuilds the path as key +
                // ".csv".
                string csvName = file.Name.Split('.')[0];
                CSVTable table = LoadCSV(csvName, dir_path);
                if (table != null)
                {
                    // A file that fails to load is skipped, and any table already under that key
                    // stays.
                    ResCsvTable[csvName] = table;
                }
            }
        }
        /// <summary>
        /// Loads saved sub-tables the same way, so that StartDownloadOtherConfig only queues those
        /// whose Version differs from TotalConfig.
        /// </summary>
        public void ReadLocalResConfig(string dirName = DIR_LOCAL_RES_CONFIG)
        {
            string dir_path = Path.Combine(rootPath, dirName);
            if (!Directory.Exists(dir_path))
            {
                return;
            }
            //获取文件列表
            DirectoryInfo direction = new DirectoryInfo(dir_path);
            //遍历文件列表
            FileInfo[] files = direction.GetFiles();
            if (files == null || files.Length < 1)
            {
                return;
            }
            foreach (var file in files)
            {
                if (file.Name.Contains(".temp"))
                {
                    continue;
                }
                if (!file.Name.Contains(EXCSV))
                {
                    continue;
                }
                string csvName = file.Name.Split('.')[0];
                CSVTable table = LoadCSV(csvName, dir_path);
                if (table != null)
                {
                    ResCsvTable[csvName] = table;
                }
            }
        }

        /// <summary>
        /// 获取已下载至使用目录的资源 Url
        /// isPrefix：使用文件夹前缀精简代码 其他使用比较少
        /// </summary>
        public Dictionary<string, string> GetLocalAssetUrl(string dirName, bool isPrefix = true)
        {
            // With isPrefix true, "Skin" reads Use_Skin; pass false to read a folder by its full
            // name.
            if (isPrefix)
            {
                dirName = DIR_USE_PREFIX + dirName;
            }
            Dictionary<string, string> dic = new Dictionary<string, string>();
            string path = Path.Combine(rootPath,dirName);
            if (!Directory.Exists(path))
            {
                return dic;
            }
            //获取文件列表
            DirectoryInfo direction = new DirectoryInfo(path);
            //遍历文件列表
            FileInfo[] files = direction.GetFiles();
            if (files == null || files.Length < 1)
            {
                return dic;
            }
            foreach (var file in files)
            {
                if (file.Name.Contains(".temp"))
                {
                    continue;
                }
                // Keys are file names with their extension, not resource Names. This method only
                // adds to AssetUrlDic and never removes entries from it.
                dic[file.Name] = file.FullName;
                AssetUrlDic[file.Name] = file.FullName;
            }
            return dic;
        }

        //下载总版本文件
        public void StartDownloadGroupConfig()
        {
            // The file is saved into RemoteTempDir, so the current backup is untouched until the
            // completion callback decides which copy to keep.
            DownloadUnit downloadGroupConfig = new DownloadUnit
            {
                name = GroupConfigName,
                downUrl = this.GroupConfigUrl,
                savePath = Path.Combine(rootPath, RemoteTempDir, GroupConfigName + EXCSV),
                clearTempFile = true,
                isS3md5 = true,
                errorFunc = DownLoadGroupConfigErrorCallback,
                progressFunc = DownLoadGroupConfigProgressCallback,
                completeFunc = DownLoadGroupConfigCompleteCallback,
                autoDownloadAfterError = true,
            };
            MonoSingleton<DownloadManager>.GetInstance().DownloadCoroutineHandlerFile(downloadGroupConfig, true);
        }

        /// <summary>
        /// Error and progress are ignored. A failure never reaches StartDownloadTotalConfig; the
        /// chain continues only through the complete callback.
        /// </summary>
        void DownLoadGroupConfigErrorCallback(DownloadUnit downloadUnit, string msg)
        {

        }
        void DownLoadGroupConfigProgressCallback(DownloadUnit downloadUnit, long curSize, long allSize)
        {

        }
        /// <summary>
        /// Chooses between the fresh GroupConfig and the backup, then always moves on, so
        /// TotalConfig is requested even when GroupConfig was unchanged.
        /// </summary>
        void DownLoadGroupConfigCompleteCallback(DownloadUnit downloadUnit)
        {
            GameDef.DebugLog(TAG, "GroupConfig 下载完成");
            string name = downloadUnit.name;
            // The new file replaces the backup only when RemoteVersion is strictly higher. An
            // equal or lower version, or a file that cannot be read, is left in RemoteTempDir and
            // the backup stays.
            if (ResCsvTable.ContainsKey(name))
            {
                CSVTable newTable = LoadCSV(GroupConfigName, Path.Combine(rootPath, RemoteTempDir));
                int newVersion = 0;
                newTable?["RemoteVersion"].GetValue("Value").IntTryParse(ref newVersion);
                int oldVersion = 0;
                ResCsvTable[name]["RemoteVersion"].GetValue("Value").IntTryParse(ref oldVersion);
                GameDef.DebugLog(TAG, $"GroupConfig版本 newVersion:{newVersion} oldVersion:{oldVersion}");
                if (newVersion > oldVersion)
                {
                    SaveBigVersionConfig(RemoteTempDir, DIR_GROUP_TOTAL_BACKUP);
                }
            }
            else
            {
                // No table is loaded yet, so the fresh file is accepted whatever its version.
                SaveBigVersionConfig(RemoteTempDir, DIR_GROUP_TOTAL_BACKUP);
            }

            StartDownloadTotalConfig();
        }

        //下载总资源列表
        void StartDownloadTotalConfig()
        {
            // A loaded GroupConfig is required; with none, the chain stops and CanDownloadAsset
            // keeps its current value.
            if (!ResCsvTable.ContainsKey(GroupConfigName))
            {
                return;
            }
            // GroupValue holds the weighted group list that SetPlayerResGroup parses; an empty
            // value stops the chain.
            string groupValue = ResCsvTable[GroupConfigName]["GroupValue"].GetValue("Value");
            string value = MonoSingleton<UserFileData>.GetInstance().GetStringForKeyExtra(PLAYER_GROUP_KEY, "");
            if (string.IsNullOrEmpty(groupValue))
            {
                return;
            }
            // A group is drawn only when none is saved or GroupValue's text no longer contains the
            // saved one, so a player keeps the same group across runs.
            if (string.IsNullOrEmpty(value))
            {
                SetPlayerResGroup(groupValue);
            }
            else if (!groupValue.Contains(value))
            {
                SetPlayerResGroup(groupValue);
            }
            string playergroup = MonoSingleton<UserFileData>.GetInstance().GetStringForKeyExtra(PLAYER_GROUP_KEY, "");
            if (string.IsNullOrEmpty(playergroup))
            {
                return;
            }
            // The player's group name is also a row key in GroupConfig: its Value is the
            // TotalConfig URL and its Md5 is the checksum handed to the download.
            string md5 = ResCsvTable[GroupConfigName][playergroup].GetValue("Md5");
            string url = ResCsvTable[GroupConfigName][playergroup].GetValue("Value");
            url = url.Replace("config_dev", "config");
            // Saved to RemoteTempDir like GroupConfig, so the backed-up TotalConfig stays until
            // the version check passes.
            DownloadUnit downloadGroupConfig = new DownloadUnit
            {
                name = TotalConfigName,
                downUrl = url,
                savePath = Path.Combine(rootPath, RemoteTempDir, TotalConfigName + EXCSV),
                clearTempFile = true,
                md5 = md5,
                errorFunc = DownLoadTotalConfigErrorCallback,
                progressFunc = DownLoadTotalConfigProgressCallback,
                completeFunc = DownLoadTotalConfigCompleteCallback,
                autoDownloadAfterError = true,
            };
            MonoSingleton<DownloadManager>.GetInstance().DownloadCoroutineHandlerFileDirect(downloadGroupConfig, true);
        }

        void DownLoadTotalConfigErrorCallback(DownloadUnit downloadUnit, string msg)
        {

        }
        void DownLoadTotalConfigProgressCallback(DownloadUnit downloadUnit, long curSize, long allSize)
        {

        }
        /// <summary>
        /// Uses the same accept-if-newer rule as GroupConfig, but reads the Version row's Version
        /// column, and always continues on to the sub-tables.
        /// </summary>
        void DownLoadTotalConfigCompleteCallback(DownloadUnit downloadUnit)
        {
            GameDef.DebugLog(TAG, "TotalConfig  下载完成");
            string name = downloadUnit.name;
            if (ResCsvTable.ContainsKey(name))
            {
                CSVTable newTable = LoadCSV(TotalConfigName, Path.Combine(rootPath, RemoteTempDir));
                int newVersion = 0;
                // A file that cannot be read leaves newVersion at 0, which never beats a backup
                // version of 0 or more.
                newTable?["Version"].GetValue("Version").IntTryParse(ref newVersion);
                int oldVersion = 0;
                ResCsvTable[name]["Version"].GetValue("Version").IntTryParse(ref oldVersion);
                if (newVersion > oldVersion)
                {
                    SaveBigVersionConfig(RemoteTempDir, DIR_GROUP_TOTAL_BACKUP, TotalConfigName);
                }
            }
            else
            {
                SaveBigVersionConfig(RemoteTempDir, DIR_GROUP_TOTAL_BACKUP, TotalConfigName);
            }

            StartDownloadOtherConfig();
        }

        //下载分容量csv
        void StartDownloadOtherConfig()
        {
            // Each TotalConfig data row describes one sub-table. A download is queued when
            // ResCsvTable lacks that Name or its loaded Version differs in either direction; e.g.
            // a total of 7 against a local 5 or 9 both queue.
            if (!ResCsvTable.ContainsKey(TotalConfigName))
            {
                return;
            }
            foreach (var item in ResCsvTable[TotalConfigName].DataObjDic)
            {
                if (item.Key == "int" || item.Key == "Version")
                {
                    continue;
                }
                string name = item.Value.GetValue("Name");
                int version = 0;
                item.Value.GetValue("Version").IntTryParse(ref version);
                string downUrl = item.Value.GetValue("DownUrl");
                string saveRootPath = item.Value.GetValue("SaveRootPath");
                string saveFileName = item.Value.GetValue("SaveFileName");
                // SaveRootPath is relative to rootPath.
                string savePath =  Path.Combine(rootPath, saveRootPath, saveFileName);
                long size = 0;
                item.Value.GetValue("Size").LongTryParse(ref size);
                string md5 = item.Value.GetValue("Md5");
                int isUnzip = 0;
                item.Value.GetValue("IsUnzip").IntTryParse(ref isUnzip);
                string unzipPath = item.Value.GetValue("UnzipPath");
                int isDeleAfterUnzip = 0;
                item.Value.GetValue("IsDeleAfterUnzip").IntTryParse(ref isDeleAfterUnzip);

                DownloadUnit downloadConfig = new DownloadUnit
                {
                    name = name,
                    version = version,
                    downUrl = downUrl,
                    savePath = savePath,
                    md5 = md5,
                    isUnzip = isUnzip != 0 ? true : false,
                    unzipPath = unzipPath,
                    isDeleAfterUnzip = isDeleAfterUnzip != 0 ? true : false,
                    errorFunc = DConfigErrorCallBack,
                    progressFunc = DConfigProgressCallBack,
                    completeFunc = DConfigCompleteCallBack,
                    autoDownloadAfterError = true,
                };
                if (ResCsvTable.ContainsKey(name))
                {
                    int oldVersion = 0;
                    ResCsvTable[name]["Version"].GetValue("Version").IntTryParse(ref oldVersion);
                    if (version != oldVersion)
                    {
                        configQueue.Enqueue(downloadConfig);
                    }
                }
                else
                {
                    configQueue.Enqueue(downloadConfig);
                }
            }

            // Checked right away, so that when nothing was queued because every sub-table already
            // matches, CanDownloadAsset turns on without waiting for a download.
            CheckAllSubTableIsNew();
        }

        /// <summary>
        /// Clearing the flag lets Update start the next queued sub-table; the failed one is not
        /// queued again here.
        /// </summary>
        void DConfigErrorCallBack(DownloadUnit downloadUnit, string msg)
        {
            configIsDownloading = false;
        }
        void DConfigProgressCallBack(DownloadUnit downloadUnit, long curSize, long allSize)
        {

        }
        void DConfigCompleteCallBack(DownloadUnit downloadUnit)
        {
            // The table is loaded from LocalResConfig by the unit's name. The row's SaveRootPath
            // and SaveFileName must therefore place the file at LocalResConfig/<Name>.csv for the
            // new version to count.
            CSVTable table = LoadCSV(downloadUnit.name, Path.Combine(rootPath, DIR_LOCAL_RES_CONFIG));
            if (table != null)
            {
                ResCsvTable[downloadUnit.name] = table;
            }
            configIsDownloading = false;

            // Rechecked after every sub-table, so the last one to arrive is the one that enables
            // asset downloads.
            CheckAllSubTableIsNew();
            GameDef.DebugLog(TAG, "分表更新 " + downloadUnit.name);
        }
        /// <summary>
        /// 校验分表和总表版本是否匹配
        /// </summary>
        void CheckAllSubTableIsNew()
        {
            // Sets CanDownloadAsset to true only when every TotalConfig data row has a loaded
            // table with exactly the same Version; one missing or different table makes it false.
            // A TotalConfig with no data rows also gives false, because newok starts false and is
            // only set inside the loop.
            if (!ResCsvTable.ContainsKey(TotalConfigName))
            {
                return;
            }
            bool newok = false;
            foreach (var item in ResCsvTable[TotalConfigName].DataObjDic)
            {
                if (item.Key == "int" || item.Key == "Version")
                {
                    continue;
                }
                string name = item.Value.GetValue("Name");
                int totalVersion = 0;
                item.Value.GetValue("Version").IntTryParse(ref totalVersion);

                if (!ResCsvTable.ContainsKey(name))
                {
                    newok = false;
                    break;
                }
                int oldVersion = 0;
                ResCsvTable[name]["Version"].GetValue("Version").IntTryParse(ref oldVersion);
                if (totalVersion != oldVersion)
                {
                    newok = false;
                    break;
                }
                else
                {
                    newok = true;
                }
            }
            CanDownloadAsset = newok;
            if (CanDownloadAsset)
            {
                GameDef.DebugLog(TAG, $"所有下载配置分表 下载完成");

                // Runs on every check that passes, not only the first.
                ConfigDownloadOverCallback?.Invoke();
            }
        }

        /// <summary>
        /// 覆盖大版本备份
        /// </summary>
        void SaveBigVersionConfig(string tempDir = RemoteTempDir, string targetDir = DIR_GROUP_TOTAL_BACKUP, string fileName = GroupConfigName)
        {
            // Moves tempDir/<fileName>.csv over targetDir/<fileName>.csv and reloads it. The
            // existing backup is deleted first, even when the temp file is missing; in that case
            // no backup file remains, while ResCsvTable keeps its previous table.
            GameDef.DebugLog(TAG, "SaveBigVersionConfig " + fileName);
            string backupPath = Path.Combine(rootPath, targetDir);
            string backup_savePath = Path.Combine(backupPath, fileName + EXCSV);
            if (File.Exists(backup_savePath))
            {
                File.Delete(backup_savePath);
            }

            string temp_savePath = Path.Combine(rootPath, tempDir, fileName + EXCSV);
            if (File.Exists(temp_savePath))//保存到备份文件夹
            {
                File.Move(temp_savePath, backup_savePath);
                CSVTable table = LoadCSV(fileName, backupPath);
                // LoadCSV returns null on parse failure; the table already loaded is then kept.
                if (table != null)
                {
                    ResCsvTable[fileName] = table;
                }
            }
        }

        void SetPlayerResGroup(string groupValue)
        {
            // Draws one group from "name^weight" pairs joined by '#' using cumulative weights. For
            // "A^30#B^0#C^70", all runs 30, 30, 100 and weight becomes [30, 0, 100].
            // Random.Range(0, 100) gives 0 to 99: 0 to 29 picks A, and 30 to 99 passes B's zero
            // and picks C.
            string[] array = groupValue.Split('#');
            List<int> weight = new List<int>();
            int all = 0;
            for (int i = 0; i < array.Length; i++)
            {
                int temp = 0;
                // An entry without '^' throws an index exception here.
                array[i].Split('^')[1].IntTryParse(ref temp);
                all += temp;
                int c = temp == 0 ? 0 : all;
                weight.Add(c);
            }

            // If all weights are 0, Range(0, 0) returns 0, no entry is above it, and index stays
            // 0, so the first group is chosen.
            int random = UnityEngine.Random.Range(0, all);
            int index = 0;
            for (int i = 0; i < weight.Count; i++)
            {
                if (random < weight[i])
                {
                    index = i;
                    break;
                }
            }
            string g = array[index].Split('^')[0];
            MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(PLAYER_GROUP_KEY, g);
            GameDef.DebugLog(TAG, "SetPlayerResGroup " + g);
        }

        /// <summary>
        /// Reads &lt;rootPath&gt;/&lt;name&gt;.csv as UTF-8 and parses it. The parameter shadows
        /// the rootPath field, so callers pass the full folder. Returns null after logging when the
        /// file is missing, and null when parsing throws.
        /// </summary>
        public CSVTable LoadCSV(string name, string rootPath)
        {
            string path = Path.Combine(rootPath, name + EXCSV);
            if (!File.Exists(path))
            {
                Debug.LogError("Load err: " + path);
                return null;
            }

            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                byte[] bytes = new byte[fs.Length];
                fs.Read(bytes, 0, bytes.Length);
                string csv = System.Text.Encoding.UTF8.GetString(bytes);
                try
                {
                    return CSVTable.CreateTable(path, csv);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 获取资源状态
        /// </summary>
        public Dictionary<string, AssetState> GetAssetState(string configName)
        {
            // Returns null until all sub-tables match TotalConfig, when the config is unknown, or
            // when anything inside throws, e.g. a stored value with no '_'. Otherwise it maps each
            // row's Name to a state from its stored prefix, the stored version against the table
            // version, and which of Use_ or Update_ holds the file.
            Dictionary<string, AssetState> dic = null;
            if (!CanDownloadAsset)
            {
                return dic;
            }
            if (!ResCsvTable.ContainsKey(configName))
            {
                return dic;
            }
            try
            {
                dic = new Dictionary<string, AssetState>();
                string segmentPath = DIR_USE_PREFIX + configName;
                string segment_update = DIR_UPDATE_PREFIX + configName;
                foreach (var item in ResCsvTable[configName].DataObjDic)
                {
                    if (item.Key == "int" || item.Key == "Version")
                    {
                        continue;
                    }
                    string n = item.Value.GetValue("Name");
                    string save = item.Value.GetValue("SaveFileName");
                    int v = 0;
                    item.Value.GetValue("Version").IntTryParse(ref v);
                    string p = Path.Combine(rootPath, segmentPath, save);
                    string p_update = Path.Combine(rootPath, segment_update, save);
                    string key = $"{configName}_{n}";
                    // A missing key reads as "none_0", which gives the state None.
                    string value = MonoSingleton<UserFileData>.GetInstance().GetStringForKeyExtra(key, VALUE_RES_VERSION_NONE + 0);
                    string pre = value.Split('_')[0];
                    int playerVersion = 0;
                    value.Split('_')[1].IntTryParse(ref playerVersion);
                    switch (pre)
                    {
                        case "none":
                            dic[n] = AssetState.None;
                            break;
                        // An interrupted download is reported as NeedUpdate if an older copy is
                        // still usable in Use_, otherwise as None.
                        case "downloading":
                            if (File.Exists(p))
                            {
                                dic[n] = AssetState.NeedUpdate;
                            }
                            else
                            {
                                dic[n] = AssetState.None;
                            }
                            break;
                        case "update":
                            // CanUseInUpdate means the current version is waiting in Update_ while
                            // Use_ keeps the old one; e.g. table version 4, stored "update_4" and
                            // an Update_ file present.
                            if (v == playerVersion && File.Exists(p_update))
                            {
                                dic[n] = AssetState.CanUseInUpdate;
                            }
                            else
                            {
                                if (File.Exists(p))
                                {
                                    dic[n] = AssetState.NeedUpdate;
                                }
                                else
                                {
                                    dic[n] = AssetState.None;
                                }
                            }
                            break;
                        case "use":
                            // E.g. stored "use_3", table version 4 and a Use_ file gives
                            // NeedUpdate. Equal versions with the file give CanUse, and a missing
                            // file gives None either way.
                            if (v != playerVersion)
                            {
                                if (File.Exists(p))
                                {
                                    dic[n] = AssetState.NeedUpdate;
                                }
                                else
                                {
                                    dic[n] = AssetState.None;
                                }
                            }
                            else
                            {
                                if (File.Exists(p))
                                {
                                    dic[n] = AssetState.CanUse;
                                }
                                else
                                {
                                    dic[n] = AssetState.None;
                                }
                            }
                            break;
                        // An unknown prefix leaves the resource out of the result.
                        default:
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError("this config is not res config or other error! " + e.Message);
                dic = null;
                return dic;
            }
            return dic;
        }
        /// <summary>
        /// 下载资源
        /// </summary>
        /// <param name="configName">csv文件名</param>
        /// <param name="resName">资源名</param>
        /// <param name="errorF"></param>
        /// <param name="progressF"></param>
        /// <param name="completeF"></param>
        /// <param name="isForce">是否强制替换使用资源，适用于发布前版本测试或者非强制更新的情况</param>
        public void DownloadAsset(string configName, string resName, DownloadErrorCallBack errorF, DownloadProgressCallBack progressF, DownloadCompleteCallBack completeF, bool isForce = false)
        {
            // Invalid input is reported through errorF, using a unit named after the error text,
            // and the method returns before any callbacks are registered.
            if (string.IsNullOrEmpty(configName) || string.IsNullOrEmpty(resName))
            {
                errorF?.Invoke(new DownloadUnit() { name = "input correct name and config name" }, "please input correct name and config name");
                return;
            }
            if (!ResCsvTable.ContainsKey(configName))
            {
                errorF?.Invoke(new DownloadUnit() { name = "input correct name and config name" }, "please input correct name and config name");
                return;
            }
            string selected = "";
            // Finds the row key whose Name equals resName; the first match wins.
            foreach (var item in ResCsvTable[configName].DataObjDic)
            {
                if (item.Value.GetValue("Name") == resName)
                {
                    selected = item.Key;
                    break;
                }
            }
            if (string.IsNullOrEmpty(selected))
            {
                errorF?.Invoke(new DownloadUnit() { name = "input correct name and config name" }, "please input correct name and config name");
                return;
            }
            CSVTable curCsv = ResCsvTable[configName];

            string name = resName;
            string configResKey = $"{configName}_{resName}";
            var asset = new DownloadAssetCallback()
            {
                errorFunc = errorF,
                progressFunc = progressF,
                completeFunc = completeF,
                dirName = configName,
                force = isForce
            };
            // Callbacks are keyed by resource name alone, so a second request for the same name,
            // even from another config, replaces the first request's callbacks.
            assetCallbackDic[name] = asset;

            // The row key is also parsed as the numeric download id.
            int downloadID = Extensions.IntParse(selected);
            string Tname = curCsv[selected].GetValue("Name");
            int version = 0;
            curCsv[selected].GetValue("Version").IntTryParse(ref version);
            // The final URL is the Version row's DownUrl with its "FileRoot" text replaced by this
            // row's FileRoot, followed by this row's DownUrl; e.g. "base/FileRoot/" with FileRoot
            // "skins" and DownUrl "hero.ab" gives "base/skins/hero.ab".
            string versionDownurl = curCsv["Version"].GetValue("DownUrl");
            string downUrl = curCsv[selected].GetValue("DownUrl");
            string fileRoot = curCsv[selected].GetValue("FileRoot");
            versionDownurl = versionDownurl.Replace("FileRoot", fileRoot);
            downUrl = versionDownurl + downUrl;
            string saveRootPath = curCsv[selected].GetValue("SaveRootPath");
            string saveFileName = curCsv[selected].GetValue("SaveFileName");
            // Downloads always land in Update_<config>.
            string savePath = Path.Combine(rootPath, DIR_UPDATE_PREFIX + configName, saveFileName);
            long size = 0;
            curCsv[selected].GetValue("Size").LongTryParse(ref size);
            string md5 = curCsv[selected].GetValue("Md5");
            int isUnzip = 0;
            curCsv[selected].GetValue("IsUnzip").IntTryParse(ref isUnzip);
            string unzipPath = curCsv[selected].GetValue("UnzipPath");
            int isDeleAfterUnzip = 0;
            curCsv[selected].GetValue("IsDeleAfterUnzip").IntTryParse(ref isDeleAfterUnzip);

            DownloadUnit du = new DownloadUnit
            {
                downloadID = downloadID,
                name = Tname,
                version = version,
                downUrl = downUrl,
                savePath = savePath,
                md5 = md5,
                isUnzip = isUnzip != 0 ? true : false,
                unzipPath = unzipPath,
                isDeleAfterUnzip = isDeleAfterUnzip != 0 ? true : false,
                errorFunc = DownloadAssetErrorCallBack,
                progressFunc = DownloadAssetProgressCallBack,
                completeFunc = DownloadAssetCompleteCallBack,
                autoDownloadAfterError = true
            };
            // The decision below uses the stored "<prefix>_<version>" for "<config>_<resName>",
            // which defaults to "none_0"; a stored value without '_' throws at the split.
            string value = MonoSingleton<UserFileData>.GetInstance().GetStringForKeyExtra(configResKey, VALUE_RES_VERSION_NONE + 0);

            string pre = value.Split('_')[0];
            int playerVersion = 0;
            value.Split('_')[1].IntTryParse(ref playerVersion);
            string dirUpdatePath = savePath;
            string dirUpdateTempPath = savePath + ".temp";
            string dirUsePath = Path.Combine(rootPath, DIR_USE_PREFIX + configName, saveFileName);
            string dirUseTempPath = Path.Combine(rootPath, DIR_USE_PREFIX + configName, saveFileName + ".temp");
            switch (pre)
            {
                case "none":
                    // Queue.Contains compares through DownloadUnit's Equals to skip a unit that is
                    // already queued.
                    if (assetQueue.Contains(du))
                    {
                        return;
                    }
                    assetQueue.Enqueue(du);
                    break;
                case "downloading":
                    // If the stored version differs from the table, or the version is 0 or less,
                    // the partial file and its .temp are deleted before queueing again. With a
                    // matching version the unit is queued again and the files are kept.
                    if (version != playerVersion || version <= 0)
                    {
                        //版本不对，可能服务器更新资源
                        if (File.Exists(dirUpdatePath))
                        {
                            File.Delete(dirUpdatePath);
                        }
                        if (File.Exists(dirUpdateTempPath))
                        {
                            File.Delete(dirUpdateTempPath);
                        }
                        if (assetQueue.Contains(du))
                        {
                            return;
                        }
                        assetQueue.Enqueue(du);
                        return;
                    }
                    else
                    {
                        if (assetQueue.Contains(du))
                        {
                            return;
                        }
                        assetQueue.Enqueue(du);
                        return;
                    }
                case "update":
                    // Applies the same cleanup when a finished but held download has a version
                    // that no longer matches.
                    if (version != playerVersion || version <= 0)
                    {
                        if (File.Exists(dirUpdatePath))
                        {
                            File.Delete(dirUpdatePath);
                        }
                        if (File.Exists(dirUpdateTempPath))
                        {
                            File.Delete(dirUpdateTempPath);
                        }
                        if (assetQueue.Contains(du))
                        {
                            return;
                        }
                        assetQueue.Enqueue(du);
                        return;
                    }
                    else
                    {
                        // The version matches and the held file exists. With isForce, or with no
                        // Use_ copy, the file is moved into Use_ and stored as "use_<version>".
                        // Otherwise Use_ stays as it is and the request completes with the new
                        // file left in Update_. These paths call completeF before DownloadAsset
                        // returns.
                        if (File.Exists(dirUpdatePath))
                        {
                            if (File.Exists(dirUsePath))
                            {
                                if (isForce)
                                {
                                    File.Delete(dirUsePath);
                                    File.Move(dirUpdatePath, dirUsePath);
                                    MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_USE + version);
                                    if (assetCallbackDic.ContainsKey(name))
                                    {
                                        assetCallbackDic[name].completeFunc?.Invoke(du);
                                        assetCallbackDic.Remove(name);
                                    }
                                }
                                else
                                {
                                    //可直接使用
                                    if (assetCallbackDic.ContainsKey(name))
                                    {
                                        assetCallbackDic[name].completeFunc?.Invoke(du);
                                        assetCallbackDic.Remove(name);
                                    }
                                }

                            }
                            else
                            {
                                File.Move(dirUpdatePath, dirUsePath);
                                MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_USE + version);
                                if (assetCallbackDic.ContainsKey(name))
                                {
                                    assetCallbackDic[name].completeFunc?.Invoke(du);
                                    assetCallbackDic.Remove(name);
                                }

                            }
                        }
                        else
                        {
                            //异常
                            if (File.Exists(dirUpdateTempPath))
                            {
                                File.Delete(dirUpdateTempPath);
                            }
                            if (assetQueue.Contains(du))
                            {
                                return;
                            }
                            assetQueue.Enqueue(du);
                            return;
                        }
                    }
                    break;
                case "use":
                    //常规
                    if (version != playerVersion || version <= 0)
                    {
                        if (assetQueue.Contains(du))
                        {
                            return;
                        }
                        assetQueue.Enqueue(du);
                    }
                    else
                    {
                        // The version matches and the file exists, so the request completes at
                        // once without downloading.
                        if (File.Exists(dirUsePath))
                        {
                            if (assetCallbackDic.ContainsKey(name))
                            {
                                assetCallbackDic[name].completeFunc?.Invoke(du);
                                assetCallbackDic.Remove(name);
                            }
                        }
                        else
                        {
                            //错误状态
                            if (assetQueue.Contains(du))
                            {
                                return;
                            }
                            assetQueue.Enqueue(du);
                        }
                    }
                    break;
                // For an unknown prefix nothing happens, and the registered callbacks stay in
                // assetCallbackDic.
                default:
                    break;
            }
        }
        /// <summary>
        /// Clears the busy flag so Update can start the next asset, then forwards the error; unlike
        /// on completion, the callback entry is kept.
        /// </summary>
        void DownloadAssetErrorCallBack(DownloadUnit downloadUnit, string msg)
        {
            assetIsDownloading = false;
            string name = downloadUnit.name;
            if (assetCallbackDic.ContainsKey(name))
            {
                assetCallbackDic[name].errorFunc?.Invoke(downloadUnit, msg);
            }
        }
        void DownloadAssetProgressCallBack(DownloadUnit downloadUnit, long curSize, long allSize)
        {
            string name = downloadUnit.name;
            if (assetCallbackDic.ContainsKey(name))
            {
                assetCallbackDic[name].progressFunc?.Invoke(downloadUnit, curSize, allSize);
            }
        }
        /// <summary>
        /// With force, the new file replaces the Use_ file and is stored as "use_&lt;version&gt;".
        /// Without force, it moves into Use_ only when Use_ has no copy; otherwise it stays in
        /// Update_ as "update_&lt;version&gt;" for ReplaceUseAsset or a later forced request. With
        /// no registered callback, nothing is moved or recorded.
        /// </summary>
        void DownloadAssetCompleteCallBack(DownloadUnit downloadUnit)
        {
            assetIsDownloading = false;

            string name = downloadUnit.name;
            string dir = assetCallbackDic.ContainsKey(name) ? assetCallbackDic[name].dirName : null;
            string configResKey = dir + "_" + name;
            string path = downloadUnit.savePath;
            // The Use_ path is the save path with the prefix swapped, e.g. .../Update_Skin/hero.ab
            // becomes .../Use_Skin/hero.ab.
            string dirUsePath = path.Replace(DIR_UPDATE_PREFIX, DIR_USE_PREFIX);
            string fileName = new FileInfo(downloadUnit.savePath).Name;
            if (assetCallbackDic.ContainsKey(name))
            {
                if (assetCallbackDic[name].force)
                {
                    if (!string.IsNullOrEmpty(dir))
                    {
                        if (File.Exists(dirUsePath))
                        {
                            File.Delete(dirUsePath);
                        }
                        File.Move(path, dirUsePath);
                        MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_USE + downloadUnit.version);
                        // AssetUrlDic is updated only when the file actually reaches Use_.
                        AssetUrlDic[fileName] = dirUsePath;
                    }

                }
                else
                {
                    if (!string.IsNullOrEmpty(dir))
                    {
                        if (File.Exists(dirUsePath))
                        {
                            //不更新使用目录资源
                            MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_UPDATE + downloadUnit.version);
                        }
                        else
                        {
                            File.Move(path, dirUsePath);
                            MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_USE + downloadUnit.version);
                            AssetUrlDic[fileName] = dirUsePath;
                        }
                    }
                }

                // The caller's completeFunc runs in every registered case, including when the file
                // was held in Update_, and the entry is then removed.
                assetCallbackDic[name].completeFunc?.Invoke(downloadUnit);
                assetCallbackDic.Remove(name);
            }
        }

        /// <summary>
        /// Runs each frame and starts at most one sub-table download and one asset download. The
        /// two streams run side by side, but each is serial.
        /// </summary>
        void Update()
        {
            if (!configIsDownloading)
            {
                if (configQueue.Count > 0)
                {
                    configIsDownloading = true;
                    Debug.Log("configQueue 队列下载，count：" + configQueue.Count);
                    MonoSingleton<DownloadManager>.GetInstance().DownloadCoroutineHandlerFileDirect((DownloadUnit)configQueue.Dequeue(), true);
                }
            }
            // Assets wait for CanDownloadAsset, so requests made earlier stay queued until all
            // sub-tables match.
            if (CanDownloadAsset && !assetIsDownloading)
            {
                if (assetQueue.Count > 0)
                {
                    assetIsDownloading = true;
                    DownloadUnit downloadUnit = (DownloadUnit)assetQueue.Dequeue();
                    string name = downloadUnit.name;
                    //开始下载 通知改变
                    if (assetCallbackDic.ContainsKey(name))
                    {
                        string dir = assetCallbackDic[name].dirName;
                        string configResKey = dir + "_" + name;
                        // Marks the resource "downloading_<version>" before the transfer, so
                        // GetAssetState and DownloadAsset see an interrupted download if the app
                        // stops partway.
                        MonoSingleton<UserFileData>.GetInstance().SetStringForKeyExtra(configResKey, VALUE_RES_VERSION_DOWNLOADING + downloadUnit.version);
                    }
                    MonoSingleton<DownloadManager>.GetInstance().DownloadCoroutineHandlerFile(downloadUnit, true);
                }
            }

        }
    }
}
