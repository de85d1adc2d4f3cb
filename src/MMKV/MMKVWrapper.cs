/*
 * Key-value persistence behind a typed get/set API, where every getter and setter maps onto Unity
 * PlayerPrefs, plus two helpers that move or rename files on disk. Types PlayerPrefs lacks, long
 * and double, are stored as strings and parsed back on read. The Extra methods use the same
 * PlayerPrefs store as the plain ones, so they share keys and either ClearAll variant erases both
 * sets.
 */
using System;
using System.IO;
using UnityEngine;


namespace MJGameFrameworkHelper.MMKV
{
    /// <summary>
    /// MMKV " 高效，稳定的key-value(键值对)组件" 的封装包装类，参考系统PlayerPrefs实现
    /// </summary>
    public class MMKVWrapper
    {
        //JNI层SDK调用类库: getAndroidJavaClass():
        private static AndroidJavaClass getAndroidJavaClass()
        {
            return null;
        }

        public static void FixMMKVRootDir(string path)
        {
        }

        /// <summary>
        /// Moves src/srcName to target/targetName, deleting any existing target first because
        /// File.Move will not overwrite; if the source is absent nothing happens.
        /// </summary>
        public static void FileMove(string src, string target, string srcName, string targetName)
        {
            string source = Path.Combine(src, srcName);
            string targetPath = Path.Combine(target, targetName);
            if (File.Exists(source))
            {
                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }

                File.Move(source, targetPath);
            }
        }

        /// <summary>
        /// Renames within one directory only when the new name is free; if both files exist, both
        /// are left as they are.
        /// </summary>
        public static void CheckFileIsRename(string target, string srcName, string targetName)
        {
            string source = Path.Combine(target, srcName);
            string targetPath = Path.Combine(target, targetName);
            if (File.Exists(source))
            {
                //有源文件，没有加了前缀的目标文件，就重命名下
                if (!File.Exists(targetPath))
                {
                    File.Move(source, targetPath);
                }
            }
        }


        public static void Init(string path, string cryptKey)
        {
        }

        /// <summary>
        /// Bools travel as ints; callers such as UserFileData pass 1 or 0.
        /// </summary>
        public static void SetBool(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
        }

        public static int GetBool(string key, int defValue)
        {
            return PlayerPrefs.GetInt(key, defValue);
        }

        public static void SetInt(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
        }

        public static int GetInt(string key, int defValue)
        {
            return PlayerPrefs.GetInt(key, defValue);
        }

        /// <summary>
        /// PlayerPrefs has no 64-bit slot, so the value is kept as its decimal text.
        /// </summary>
        public static void SetLong(string key, long value)
        {
            PlayerPrefs.SetString(key, value.ToString());
        }

        public static long GetLong(string key, long defValue)
        {
            // The default is formatted and then parsed back. A key holding non-numeric text, for
            // example one written by SetString, makes long.Parse throw FormatException.
            return long.Parse(PlayerPrefs.GetString(key, defValue.ToString()));
        }

        public static void SetFloat(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
        }

        public static float GetFloat(string key, float defValue)
        {
            return PlayerPrefs.GetFloat(key, defValue);
        }

        public static void SetDouble(string key, double value)
        {
            // Round-trip format "R" keeps enough digits that GetDouble parses back the identical
            // value; 0.1 is stored as "0.1".
            PlayerPrefs.SetString(key, value.ToString("R"));
        }


        public static double GetDouble(string key, double defValue)
        {
            return double.Parse(PlayerPrefs.GetString(key, defValue.ToString("R")));
        }

        public static void SetString(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
        }

        public static string GetString(string key, string defValue)
        {
            return PlayerPrefs.GetString(key, defValue);
        }


        // key     要移除的key
        //移除MMKV储存键值
        public static void RemoveValueForKey(string key)
        {
            PlayerPrefs.DeleteKey(key);
        }


        // key     要移除的key
        // valueType 移除的value类型：Int，String，Float，Double，Long
        // 移除MMKV储存键值
        public static void RemoveValueWithType(string key, string valueType)
        {
            // PlayerPrefs keys are untyped, so valueType does not change which entry is removed.
            PlayerPrefs.DeleteKey(key);
        }


        // keys     要移除的key数组
        // 移除MMKV储存键值
        public static void RemoveValuesForKeys(string[] keys)
        {
            foreach (var key in keys)
            {
                PlayerPrefs.DeleteKey(key);
            }
        }


        // keys     要移除的key数组
        // valueTypes 移除的value类型数组（需要和keys一一对应）
        // 移除MMKV储存键值
        public static void RemoveValuesWithTypes(string[] keys, string[] valueTypes)
        {
            // valueTypes is not read; every key in keys is deleted whatever its type.
            foreach (var key in keys)
            {
                PlayerPrefs.DeleteKey(key);
            }
        }


        //移除MMKV储存所有键值对
        public static void ClearAll()
        {
            PlayerPrefs.DeleteAll();
        }


        //检测一个key是否存在，存在返回1,不存在返回0
        public static int ContainsKey(string key)
        {
            if (!PlayerPrefs.HasKey(key))
                return 0;
            else
                return 1;
        }


        //获取所有key，如果没有数据则返回空
        public static string[] GetAllKeys()
        {
            return null;
        }


        //获取MMKV根目录
        public static string GetMMKVRootDir()
        {
            return "";
        }

        public static void InitExtra(string path, string cryptKey)
        {
        }

        /// <summary>
        /// Same store as SetInt, so a key written here can also be read by GetInt and is removed by
        /// ClearAll.
        /// </summary>
        public static void SetIntExtra(string key, int value)
        {
            PlayerPrefs.SetInt(key, value);
        }

        public static int GetIntExtra(string key, int defValue)
        {
            return PlayerPrefs.GetInt(key, defValue);
        }

        public static void SetStringExtra(string key, string value)
        {
            PlayerPrefs.SetString(key, value);
        }

        public static string GetStringExtra(string key, string defValue)
        {
            return PlayerPrefs.GetString(key, defValue);
        }

        public static void RemoveValueForKeyExtra(string key, string valueType)
        {
            PlayerPrefs.DeleteKey(key);
        }

        /// <summary>
        /// Deletes every PlayerPrefs key, including those written by the non-Extra methods.
        /// </summary>
        public static void ClearAllExtra()
        {
            PlayerPrefs.DeleteAll();
        }
    }
}
