/*
 * Reads CSV text into CSVTable objects from a file on disk, the Resources folder, AssetManager
 * (asset bundles or, in the editor, AssetDatabase) or Addressables, and writes a table back to
 * disk as UTF-8. Each loader gets raw bytes or a TextAsset, turns it into text and passes it to
 * CSVTable.CreateTable with a path-like name.
 */
using MJGameFramework.AssetHelper;
using MJGameFramework.Core;
using MJGameFramework.CSV;
using System.IO;
using MJGameFrameworkHelper.AssetHelper;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace MJGameFrameworkHelper.CSV
{
    /// <summary>
    /// 采用单例模式。
    /// 此类负责提供从文件、Resources中读取CSV格式的数据。
    /// </summary>
    public class CSVDataHelper : MonoSingleton<CSVDataHelper>
    {
        const string suffixCSV = ".csv";
        /// <summary>
        /// Reads fullDirPath/name plus suffix. With decrypt set, PathTools.DecryptFull changes the
        /// raw bytes before UTF-8 decoding. A missing file or a CreateTable exception returns null
        /// and logs an error.
        /// </summary>
        public CSVTable Load(string name, string fullDirPath, bool decrypt = false, string suffix = suffixCSV)
        {
            string cPath = Path.Combine(fullDirPath, name + suffix);
            if (!File.Exists(cPath))
            {
                Debug.LogError("Load err" + cPath);
                return null;
            }

            using (FileStream stream = new FileStream(cPath, FileMode.Open))
            {
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
                if (decrypt)
                {
                    PathTools.DecryptFull(data);
                }
                string content = System.Text.Encoding.UTF8.GetString(data);
                try
                {
                    return CSVTable.CreateTable(cPath, content);
                }
                catch (System.Exception ex)
                {
                    Debug.LogError(ex.Message);
                    return null;
                }
            }
        }

        /// <summary>
        /// Works like the other Load but takes the whole path, and returns null on a parse
        /// exception without logging it.
        /// </summary>
        public CSVTable Load(string fullPath, bool decrypt = false)
        {
            if (!File.Exists(fullPath))
            {
                Debug.LogError("Load err" + fullPath);
                return null;
            }

            using (FileStream stream = new FileStream(fullPath, FileMode.Open))
            {
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);

                if (decrypt)
                {
                    PathTools.DecryptFull(data);
                }

                string content = System.Text.Encoding.UTF8.GetString(data);
                try
                {
                    return CSVTable.CreateTable(fullPath, content);
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 注意，此方法会完覆盖相同文件名的文件。
        /// </summary>
        public void Save(CSVTable table, string name, string fullDirPath)
        {
            if (table == null)
            {
                Debug.LogError("The table is null.");
                return;
            }
            string content = table.GetContent();
            // Always uses the .csv suffix, so Load with its default suffix reads the file back.
            // For example, name item and directory D:/cfg give D:/cfg/item.csv.
            string fullPath = fullDirPath + "/" + name + suffixCSV;
            if (File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
            byte[] byteData = System.Text.Encoding.UTF8.GetBytes(content);
            using (FileStream stream = new FileStream(fullPath, FileMode.Create, FileAccess.Write))
            {
                stream.Write(byteData, 0, byteData.Length);
            }
        }

        public CSVTable LoadFromResources(string fileName, string tableName)
        {
            // The path is relative to a Resources folder and has no extension. Resources.Load
            // returns null for a missing asset, which makes reading .text throw.
            TextAsset csvDataAsset = Resources.Load<TextAsset>(fileName + "/" + tableName);
            return CSVTable.CreateTable(fileName + "/" + tableName, csvDataAsset.text);
        }

        public CSVTable LoadFromAssetBundle(string fileName, string bundleName, string objectName, bool ifCache = false)
        {
            // In AssetDatabase mode, suffix .csv with ifUseBundleName false gives
            // Assets/GameRes/fileName/objectName.csv, which leaves bundleName out of the path. In
            // bundle mode, bundleName gets .ab appended and the asset is read from that bundle.
            TextAsset csvDataAsset = AssetManager.GetInstance().LoadObject<TextAsset>(fileName, bundleName, objectName, ifCache, suffixCSV, false);
            return CSVTable.CreateTable(fileName + "/" + bundleName + "/" + objectName, csvDataAsset.text);
        }

        public async System.Threading.Tasks.Task<CSVTable> LoadFromAddressable(string fileName)
        {
            AsyncOperationHandle<TextAsset> loadHandle = Addressables.LoadAssetAsync<TextAsset>(fileName);
            // fileName is the Addressables key. Awaiting the handle's Task keeps this method from
            // blocking while the asset loads.
            TextAsset csvDataAsset = await loadHandle.Task;
            CSVTable mCSVTable;
            try
            {
                mCSVTable = CSVTable.CreateTable(fileName, csvDataAsset.text);
            }
            finally
            {
                // Release comes after CreateTable because the TextAsset text must still be loaded
                // when it is read, and it runs when the load found nothing too.
                Addressables.ReleaseInstance(loadHandle);
            }
            return mCSVTable;
        }
    }
}
