/*
 * Captures error and exception logs and reports them, alongside thin SDK helpers. ExceptionManager
 * subscribes to Unity's threaded log callback in Init. For each error it bumps a counter persisted
 * in exceptionCount.dat and sends the text in chunks as an analytics event through
 * SdkTool4MJ.TGAEvent. Unless the text matches a network-noise filter, it also writes the text to
 * a numbered file and hands that file to the upload call. SdkTool4MJ supplies the storage path, ID
 * and email body used in each report, and SdkToolExtra caches an Android Java class handle.
 */
using System;
using System.IO;
using DG.Tweening;
using MJGameFramework.Json;
using UnityEngine;
using Application = UnityEngine.Application;
using LogType = UnityEngine.LogType;
using MJGameFramework.Core;
using MJGameFrameworkHelper.Core;

namespace MJGameFrameworkHelper.SDK
{
    /// <summary>
    /// 与SDK相关实例工具包
    /// </summary>
    public class ExceptionManager : MonoSingleton<ExceptionManager>
    {
        private string contentStr = "";
        /// <summary>
        /// Caps how many exception files one session writes; filtered messages do not count toward
        /// it.
        /// </summary>
        private int maxMessageCount = 20;
        private int messageCount = 0;
        private const string _gameName = "MJGameFramework";
        private string _exceptionRootPath;
        private string _exceptionCountPath;
        private int _exceptionCount = 0;
        // Time.time may only be read on the main thread, and errors also arrive from other threads.
        private float _launcherTime;
        /// <summary>
        /// Static lock so messages from different threads build contentStr and bump the counter one
        /// at a time.
        /// </summary>
        private static readonly object _messageLock = new object();

        protected override void Init()
        {
            base.Init();
            const string exceptionPath = "Exception";
            var internalPath = SdkTool4MJ.GetInstance().GetInternalPath();
            _exceptionRootPath = Path.Combine(internalPath, exceptionPath);
            _exceptionCountPath = internalPath + "/" + "exceptionCount.dat";
            // Read once here; since every error increments and stores it, file numbers keep rising
            // across launches.
            _exceptionCount = GetDataNum();
            MJGameFramework.Core.Extensions.DelectDir(_exceptionRootPath);
            // After DelectDir the folder is recreated if it no longer exists, so the file writes
            // below have a target.
            if (!Directory.Exists(_exceptionRootPath))
            {
                Directory.CreateDirectory(_exceptionRootPath);
            }

            // The threaded variant also delivers errors raised off the main thread; the lock
            // serialises them.
            Application.logMessageReceivedThreaded += (condition, stackTrace, type) =>
            { lock (_messageLock) { AddExceptionMessage(condition, stackTrace, type, false); } };
        }

        void Update()
        {
            _launcherTime = Time.time;
        }

        public string GetLastestFilePath()
        {
            // With a count of 6 the path is <root>/<distinct id>#6; the count is incremented
            // before each use, so every recorded error gets a new name.
            return Path.Combine(_exceptionRootPath, SdkTool4MJ.GetInstance().GetTGADistinctID() + "#" + _exceptionCount);
        }

        private void SetDataNum(int num)
        {
            if (File.Exists(_exceptionCountPath))
            {
                File.Delete(_exceptionCountPath);
            }

            // Stored as plain decimal text, which GetDataNum parses back.
            File.WriteAllText(_exceptionCountPath, num.ToString());
        }

        private int GetDataNum()
        {
            if (File.Exists(_exceptionCountPath))
            {
                int index = -1;
                bool pass = MJGameFramework.Core.Extensions.IntTryParse(File.ReadAllText(_exceptionCountPath), out index);
                // Missing, unparsable, zero or negative content all reset to 1, so on a fresh
                // install the first error file is numbered 2.
                return pass && index > 0 ? index : 1;
            }
            else
            {
                return 1;
            }
        }

        public void AddExceptionMessage(string condition, string stackTrace, LogType type, bool isMainThread)
        {
            // Once 20 files have been written this session, even the analytics event is skipped;
            // only Error and Exception types are handled at all.
            if (messageCount >= maxMessageCount)
                return;
            if (type == LogType.Exception || type == LogType.Error)
            {
                _exceptionCount++;
                SetDataNum(_exceptionCount);
                contentStr = DateTime.Now.ToString() + "\n" + SdkTool4MJ.GetInstance().GetEmailBody() + "\n\n" +
                             $"{condition}\n{stackTrace}";
                int warningLength = 1000;
                // Splits into 1000-character pieces, at most 10. A 2500-character message gives 3
                // pieces (1000, 1000, 500) in slots 1 to 3 after launcherTime in slot 0. Text
                // beyond 10000 characters is left out of the event but still written to the file.
                int infoCount = contentStr.Length / warningLength + 1;
                if (infoCount > 10)
                    infoCount = 10;
                string[] propertyKeys = new string[infoCount + 1];
                object[] propertyValues = new object[infoCount + 1];
                propertyKeys[0] = "launcherTime";
                propertyValues[0] = _launcherTime;
                for (int i = 0; i < infoCount; i++)
                {
                    int useLength = Math.Min(warningLength, contentStr.Length - i * warningLength);
                    string info = contentStr.Substring(i * warningLength, useLength);
                    if (string.IsNullOrEmpty(info))
                        break;
                    propertyValues[i + 1] = info;
                    propertyKeys[i + 1] = "record" + i;
                }

                SdkTool4MJ.GetInstance().TGAEvent("gga_game_exception", propertyKeys, propertyValues);
                // Filtered messages are still sent as an event but are not written, uploaded or
                // counted against the cap.
                if (Fileter(contentStr))
                    return;
                var path = GetLastestFilePath();
                File.WriteAllText(path, contentStr);
                SdkTool4MJ.GetInstance().UploadFirebaseExceptionFile(_gameName, path);
                messageCount++;
            }
        }

        /// <summary>
        /// Matches by plain substring, so a message containing any of these fragments anywhere in
        /// its text or stack trace is kept off disk and out of the upload.
        /// </summary>
        public bool Fileter(string exceptionStr)
        {
            string[] fileterStrs = new string[]
            {
                //网络连接失败
                "java.net.ProtocolException: unexpected end of stream",
                "java.net.ConnectException", "EGL",
                "java.net.SocketTimeoutException", "java.net.UnknownHostException"
            };
            foreach (var fileterStr in fileterStrs)
            {
                if (exceptionStr.Contains(fileterStr))
                    return true;
            }

            return false;
        }
    }


    /// <summary>
    /// 某些UNITY SDK需要在SO里初始化的，需要初始化这工具类
    /// </summary>
    public class SdkTool4MJ : MonoSingleton<SdkTool4MJ>
    {
        private const string TAG = "SdkTool4MJ";

        private string _gamePlatform = "windows";

        protected override void Init()
        {
            base.Init();
            _gamePlatform = "android";
        }

        /// <summary>
        /// Pairs keys with values by index: keys without a matching value are left out and surplus
        /// values ignored. If either array is null, an empty string is logged. The JSON only goes
        /// to GameDef.DebugLog here.
        /// </summary>
        public void TGAEvent(string eventStr, string[] keyProperty = null, object[] valueProperty = null)
        {
            string str = "";
            if (keyProperty != null && valueProperty != null)
            {
                JsonObject jsonObject = new JsonObject();
                for (int i = 0; i < keyProperty.Length; i++)
                {
                    if (i < valueProperty.Length)
                        jsonObject[keyProperty[i]] = new JsonProperty(valueProperty[i]);
                }

                str = jsonObject.ToString();
            }

            GameDef.DebugLog(TAG, str);
        }

        #region 原生保存编辑器

        //返回的一个路径  /storage/emulated/0/Android/data/通用包名/files/ 没谷歌权限也可以访问
        //mmkv储存地址
        public string GetInternalPath()
        {
            // Root for ExceptionManager's exception folder and for UserFileData's storage.
            return Application.persistentDataPath;
        }
        #endregion

        #region 获取tga自带标识符

        //获取tga自带的设备唯一标识符
        //用于TGA事件上报的唯一标识符，和游戏账户系统无关
        public string GetTGADistinctID()
        {
            return "test_win";
        }
        #endregion

        //注入异常内容
        public string GetEmailBody()
        {
            return "test_win";
        }

        public void UploadFirebaseExceptionFile(string name, string path)
        {
        }
    }

    public class SdkToolExtra : MonoSingleton<SdkToolExtra>
    {
        private UnityEngine.AndroidJavaClass unityAndroidToolExtra = null;

        /// <summary>
        /// Attaches the calling thread to the JVM on every call so JNI use works from any thread,
        /// then creates the class handle once and reuses it; on other platforms returns null.
        /// </summary>
        UnityEngine.AndroidJavaClass getUnityAndroidToolExtraJavaClass()
        {
            if (Application.platform == RuntimePlatform.Android)
            {
                UnityEngine.AndroidJNI.AttachCurrentThread();
                if (unityAndroidToolExtra == null)
                {
                    unityAndroidToolExtra = new AndroidJavaClass("com.fentaria.gameframework.UnityAndroidToolExtra");
                }
                return unityAndroidToolExtra;
            }
            return null;
        }

        public void MoveTaskToBack()
        {
        }

        /// <summary>
        /// 返回的一个路径  
        /// Android：/storage/emulated/0/Android/data/通用包名/files/ 没谷歌权限也可以访问
        /// </summary>
        public string GetInternalPath()
        {
            return Application.persistentDataPath;
        }

        private SdkToolExtra()
        {
        }
    }
}
