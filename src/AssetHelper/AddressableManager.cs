/*
 * Finds which queued Addressables keys have content to download and downloads them. Start runs a
 * coroutine that queries each key's download size, keeps the keys above zero in parallel key and
 * size lists, downloads them one at a time and passes the pending and failed lists to
 * FinishCallback. While a download runs, Update reads the shared handle, size list and counters to
 * work out overall progress. CheckAssets and UpdateAssets instead start one query or download per
 * key at once and report each result through a callback.
 */
using System.Collections.Generic;
using UnityEngine;
using MJGameFramework.Core;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using  MJGameFrameworkHelper.Core;
using System;

namespace MJGameFrameworkHelper.AssetHelper
{

    public class AddressableManager : MonoSingleton<AddressableManager>
    {

        const string tag = "AddressableManager";

        // 异步下载更新
        private AsyncOperationHandle downloadDependencies;
        /// <summary>
        /// Keys queued by AddCheckAssetKeys are kept between runs, so every later CheckPreload
        /// checks them all again. Keys added after Start are only checked if CheckUpdate is run
        /// again.
        /// </summary>
        private List<string> downLoadKeyList = new List<string>();

        /// <summary>
        /// Keys whose size query returned more than zero, in query order. downLoadSizeList holds
        /// each key's byte size at the same index, and both the download loop and Update rely on
        /// that.
        /// </summary>
        private List<string> needDownLoadKeyList = new List<string>();
        private List<string> failDownLoadKeyList = new List<string>();
        private List<long> downLoadSizeList = new List<long>();
        private int downLoadIndex = 0;
        /// <summary>
        /// Counts processed keys, failed or not. While a download runs, it equals the index of the
        /// key in progress, which Update uses to pick that key's size.
        /// </summary>
        private int downLoadCompleteCount = 0;

        //下载资源总大小
        private long downLoadTotalSize;

        //当前下载文件大小
        private float curDownLoadSize;

        //是否正在下载
        private bool isDownLoading=false;

        //更新catalog 用于预加载 进行安装
        private bool ifUpdateCatalog = false;
        private bool ifResetDownLoadKeyList = false;

        public Action<bool> InitCallback;
        /// <summary>
        /// Receives the manager's own pending and failed lists rather than copies, so their
        /// contents change when CheckPreload runs again.
        /// </summary>
        public Action<List<string>, List<string>> FinishCallback;
        void Start()
        {
            StartCoroutine(CheckUpdate());
        }

        /// <summary>
        /// 检查是否需要更新
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator CheckUpdate()
        {
            
            yield return CheckPreload();
        }

        /// <summary>
        /// 获取预加载资源信息 
        /// 一般 启动时 去获取更新 更新 本地资源在内存中
        /// </summary>
        /// <returns></returns>
        public System.Collections.IEnumerator CheckPreload()
        {
            GameDef.DebugLog(tag, "CheckPreload 检查指定列表 更新");
            // Resetting the lists and counters lets CheckPreload run again. downLoadTotalSize is
            // not reset here, but it is overwritten below once any key needs a download.
            needDownLoadKeyList.Clear();
            downLoadSizeList.Clear();
            failDownLoadKeyList.Clear();
            downLoadCompleteCount = 0;
            curDownLoadSize = 0;
            for (int i = 0; i < downLoadKeyList.Count; i++)
            {
                var size = Addressables.GetDownloadSizeAsync(downLoadKeyList[i]);
                yield return size;
                GameDef.DebugLog(tag, downLoadKeyList[i] + " 获取下载内容大小：" + size.Result);
                downLoadTotalSize += size.Result;
                // A size of zero means the key's content is already cached, so the key is left out
                // of the download.
                if (size.Result > 0)
                {
                    downLoadSizeList.Add(size.Result);
                    needDownLoadKeyList.Add(downLoadKeyList[i]);
                }
                Addressables.Release(size);
            }

            if (needDownLoadKeyList.Count == 0)
            {
                GameDef.DebugLog(tag, "指定列表 无更新");
                FinishCallback?.Invoke(needDownLoadKeyList, failDownLoadKeyList);
                yield break;
            }

            // One query for all pending keys together gives the total that progress is measured
            // against.
            var sizeAll = Addressables.GetDownloadSizeAsync(needDownLoadKeyList);
            yield return sizeAll;
            if (sizeAll.Result > 0)
            {
                GameDef.DebugLog(tag, "获取指定列表 下载内容总大小：" + sizeAll.Result);
            }

            downLoadTotalSize = sizeAll.Result;
            Addressables.Release(sizeAll);

            if (downLoadTotalSize <= 0)
            {
                GameDef.DebugLog(tag, "指定列表 无更新");
                FinishCallback?.Invoke(needDownLoadKeyList, failDownLoadKeyList);
                yield break;
            }

            // Keys download one at a time, and each is awaited before the next starts, so
            // downloadDependencies only ever holds one handle.
            for (int i = downLoadIndex; i < needDownLoadKeyList.Count; i++)
            {
                downloadDependencies = Addressables.DownloadDependenciesAsync(needDownLoadKeyList[i]);
                isDownLoading = true;
                yield return downloadDependencies;
                if (downloadDependencies.Status == AsyncOperationStatus.Failed)
                {
                    // A failed key still counts as processed but adds nothing to curDownLoadSize,
                    // so the overall rate then stays below 1.
                    downLoadCompleteCount = i + 1;
                    GameDef.DebugLog(tag, "指定列表 " + needDownLoadKeyList[i] + " 下载失败");
                    failDownLoadKeyList.Add(needDownLoadKeyList[i]);
                }
                else
                {
                    downLoadCompleteCount = i + 1;
                    curDownLoadSize += downLoadSizeList[i];
                    GameDef.DebugLog(tag, "指定列表 " + needDownLoadKeyList[i] + " 下载完成");
                }

                isDownLoading = false;
                Addressables.Release(downloadDependencies);
            }
            isDownLoading = false;
            GameDef.DebugLog(tag, "指定列表 执行完成");
            FinishCallback?.Invoke(needDownLoadKeyList, failDownLoadKeyList);
        }

        void Update()
        {
            if (downLoadTotalSize <= 0 || !isDownLoading || !downloadDependencies.IsValid())
            {
                return;
            }
            // Bytes done in the current key are its fraction complete times its size from
            // downLoadSizeList. For example, with sizes 100 and 300 and a total of 400, while the
            // second key is at 50% percent is 150, curDownLoadSize is 100, and rate is 250 / 400 =
            // 0.625.
            double percent = downloadDependencies.GetDownloadStatus().Percent * downLoadSizeList[this.downLoadCompleteCount];

            var rate = (curDownLoadSize + percent) / downLoadTotalSize;
            GameDef.DebugLog(tag, string.Format("共 {0} 个文件，下载到第 {1} 个文件", needDownLoadKeyList.Count, downLoadCompleteCount + 1));
            if (rate < 1)
            {
                return;
            }
            if (downloadDependencies.IsDone)
            {
                return;
            }
        }

        //添加 预加载资源（打tag的）名称 一般用在启动时
        public void AddCheckAssetKeys(List<string> name)
        {
            downLoadKeyList.AddRange(name);
        }

        //检测指定的资源 是否需要更新
        public void CheckAssets(List<string> keys,Action<string,long> callBack =null)
        {
            Dictionary<string, long> tmpNeed = new Dictionary<string, long>();
            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                // All size queries start at once, and their callbacks run in whatever order they
                // finish, after CheckAssets has returned.
                var sizeHandle = Addressables.GetDownloadSizeAsync(key);
                sizeHandle.Completed += (AsyncOperationHandle<long> result) =>
                {
                    GameDef.DebugLog(tag,  string.Format("CheckAssets {0} {1} {2}", result.Status, key, result.Result));
                    if ( result.Status == AsyncOperationStatus.Succeeded)
                    {
                        tmpNeed.Add(key, result.Result);
                        callBack?.Invoke(key, result.Result);
                    }
                    else
                    {
                        tmpNeed.Add(key, 0);
                        // A failed query is reported as size 0, the same as a key with nothing to
                        // download.
                        callBack?.Invoke(key, 0);
                    }

                    Addressables.Release(sizeHandle);
                };
            }
        }

        //更新 指定资源
        public void UpdateAssets(List<string> keys ,Action<string,bool> callBack =null)
        {

            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                // Downloads start in parallel with one handle per key, and each handle is released
                // in its own callback after its result is reported.
                var tmpDownloadDependenciesHandle = Addressables.DownloadDependenciesAsync(key);
                tmpDownloadDependenciesHandle.Completed += (AsyncOperationHandle result) =>
                {
                    if (tmpDownloadDependenciesHandle.Status == AsyncOperationStatus.Failed)
                    {
                        GameDef.DebugLog(tag, "UpdateAssets " + key + " 下载失败");
                        callBack?.Invoke(key,false);
                    }
                    else
                    {
                        GameDef.DebugLog(tag, "UpdateAssets " + key + " 下载完成");
                        callBack?.Invoke(key, true);
                    }

                    Addressables.Release(tmpDownloadDependenciesHandle);
                };
            }

        }
    }
}
