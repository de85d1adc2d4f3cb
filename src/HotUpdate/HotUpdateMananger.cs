/*
 * Decides which hot-update assemblies need replacing and then loads them. CheckDllVersion compares
 * each entry of DllVersion against CSV names of the form "<key>_<version>" and marks newer ones
 * for loading from file. LoadAssembly later loads those marked entries from their Path, but only
 * once every entry reports IsDone. Both methods work on the same HotDllInfo objects, so whoever
 * fetches the files must update Path and IsDone between the two calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using MJGameFramework.CSV;
using MJGameFramework.Core;
using MJGameFrameworkHelper.Core;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Extensions = MJGameFramework.Core.Extensions;

namespace MJGameFrameworkHelper.HotUpdate
{
    public class HotUpdateMananger : MonoSingleton<HotUpdateMananger>
    {
        private const string TAG = "HotUpdateMananger";
        /// <summary>
        /// Seeded with one assembly at version 1 and LoadType 1, which LoadAssembly never reads
        /// from file, so it starts done.
        /// </summary>
        public Dictionary<string, HotDllInfo> DllVersion = new Dictionary<string, HotDllInfo>
        {
            { "HotUpdateTest", new HotDllInfo { Version = 1, LoadType = 1, IsDone = true } }
        };

        protected override void Init()
        {
        }

        public Dictionary<string, HotDllInfo> CheckDllVersion(CSVTable hotUpdateTable)
        {
            foreach (var keyValuePair in DllVersion)
            {
                foreach (var infoItem in hotUpdateTable.DataObjDic)
                {
                    // Rows keyed "int" or "Version" are skipped and never compared as names.
                    if (infoItem.Key == "int" || infoItem.Key == "Version")
                        continue;
                    string name = infoItem.Value.GetValue("Name");
                    var copyStr = name.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                    // A name must split into exactly two parts: "HotUpdateTest_3" gives key
                    // HotUpdateTest and version 3, while "Hot_Update_3" is logged and skipped.
                    if (copyStr.Length != 2)
                    {
                        Debug.LogError("CheckDllVersion Split " + name);
                        continue;
                    }
                  
                    if(copyStr[0] != keyValuePair.Key)
                        continue;
                    int nVersion = -1;
                    if (!Extensions.IntTryParse(copyStr[1], out nVersion))
                    {
                        Debug.LogError("CheckDllVersion IntTryParse " + name);
                        continue;
                    }
                    // Local Version 1 against table name "HotUpdateTest_3" marks the entry for a
                    // file load, but Version itself is not raised. The break stops at the first
                    // newer row in table order, not at the highest version.
                    if (keyValuePair.Value.Version < nVersion)
                    {
                        keyValuePair.Value.DllName = name;
                        keyValuePair.Value.LoadType = 2;
                        keyValuePair.Value.IsDone = false;
                        break;
                    }
                }

            }

            // Returns the same dictionary instance, so the caller sees and can edit the flagged
            // entries.
            return DllVersion;
        }


        //热更新准备完毕后调用
        public void LoadAssembly()
        {
            // A single pending entry aborts the whole load, so nothing is loaded until every file
            // is ready.
            foreach (var keyValuePair in DllVersion)
            {
                if (!keyValuePair.Value.IsDone)
                    return;
            }

            foreach (var keyValuePair in DllVersion)
            {
                // LoadType 1 needs no loading; 2 reads the bytes at Path and loads them with
                // Assembly.Load; any other value is ignored.
                if (keyValuePair.Value.LoadType == 1)
                    continue;
                if (keyValuePair.Value.LoadType == 2)
                {
                    var dllBytes = File.ReadAllBytes(keyValuePair.Value.Path);
                    keyValuePair.Value.HotUpdateAssembly = Assembly.Load(dllBytes);
                    GameDef.DebugLog(TAG, keyValuePair.Value.HotUpdateAssembly.FullName);
                }
            }
        }

        /// <summary>
        /// Per-assembly state shared by CheckDllVersion and LoadAssembly; HotUpdateAssembly is set
        /// only for LoadType 2 entries.
        /// </summary>
        public class HotDllInfo
        {
            public string DllName;
            public int Version;
            public int LoadType;
            public Assembly HotUpdateAssembly;
            public string Path;
            public bool IsDone;
        }
    }

}
