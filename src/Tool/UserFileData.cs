/*
 * Typed local settings store for game code, exposed as a singleton over the static MMKVWrapper
 * functions. Init passes a storage root under the internal path and the crypt key to
 * MMKVWrapper.Init. Every getter and setter then forwards straight to the matching wrapper call,
 * with bools converted to 1 or 0 on the way.
 */
using System.IO;
using MJGameFramework.Core;
using MJGameFrameworkHelper.MMKV;
using MJGameFrameworkHelper.SDK;

namespace MJGameFrameworkHelper.Tool
{
    /// <summary>
    /// 存储本地数据
    /// </summary>
    public class UserFileData : MonoSingleton<UserFileData>
    {
        public const string UserFileDataRoot = "MJUserFileData";
        public const string CryptKey = "goodjob";

        private string InternalPath;

        private const bool defSqlite = false;

        protected override void Init()
        {
            // The path comes from SdkTool4MJ, so that singleton must be reachable when this one
            // initialises.
            InternalPath = SdkTool4MJ.GetInstance().GetInternalPath();
            MMKVWrapper.Init(Path.Combine(InternalPath, UserFileDataRoot), CryptKey);
        }

        public bool GetBoolForKey(string key, bool defVaule = false)
        {
            int i = MMKVWrapper.GetBool(key, defVaule ? 1 : 0);
            // Any non-zero stored int reads as true. The default is sent as 1 or 0, so a missing
            // key returns the caller's default.
            return i != 0 ? true : false;
        }

        public int GetIntForKey(string key, int defValue = 0)
        {
            return MMKVWrapper.GetInt(key, defValue);
        }

        public long GetLongForKey(string key, long defValue = 0)
        {
            // Forwards to GetLong, which parses stored text and throws on a key holding
            // non-numeric text.
            return MMKVWrapper.GetLong(key, defValue);
        }

        public float GetFloatForKey(string key, float defVaule = 0)
        {
            return MMKVWrapper.GetFloat(key, defVaule);
        }

        public double GetDoubleForKey(string key, double defValue = 0)
        {
            // Same parse behaviour as GetLongForKey, reading text written in round-trip form.
            return MMKVWrapper.GetDouble(key, defValue);
        }

        public string GetStringForKey(string key, string defValue = "")
        {
            return MMKVWrapper.GetString(key, defValue);
        }

        public void SetBoolForKey(string key, bool vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetBool(key, vaule ? 1 : 0);
        }

        public void SetIntForKey(string key, int vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetInt(key, vaule);
        }

        public void SetLongForKey(string key, long vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetLong(key, vaule);
        }

        public void SetFloatForKey(string key, float vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetFloat(key, vaule);
        }

        public void SetDoubleForKey(string key, double vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetDouble(key, vaule);
        }

        public void SetStringForKey(string key, string vaule, bool ifSqlite = true)
        {
            MMKVWrapper.SetString(key, vaule);
        }

        public void RemoveValueForKey(string key, string valueType, bool ifSqlite = true)
        {
            // valueType is passed on, but the wrapper deletes by key alone.
            MMKVWrapper.RemoveValueWithType(key, valueType);
        }

        public void ClearAll()
        {
            // Clears every key in the shared store, including those written with the Extra
            // methods.
            MMKVWrapper.ClearAll();
        }

        public string[] GetAllKeys()
        {
            // Passes through MMKVWrapper.GetAllKeys, which returns null, so callers get null
            // rather than an empty array.
            return MMKVWrapper.GetAllKeys();
        }

        public int GetIntForKeyExtra(string key, int defValue = 0)
        {
            // Extra variants read and write the same keys as the plain ones, so a name used
            // through both refers to one value.
            return MMKVWrapper.GetIntExtra(key, defValue);
        }

        public string GetStringForKeyExtra(string key, string defValue = "")
        {
            return MMKVWrapper.GetStringExtra(key, defValue);
        }

        public void SetIntForKeyExtra(string key, int vaule)
        {
            MMKVWrapper.SetIntExtra(key, vaule);
        }

        public void SetStringForKeyExtra(string key, string vaule)
        {
            MMKVWrapper.SetStringExtra(key, vaule);
        }

    }
}
