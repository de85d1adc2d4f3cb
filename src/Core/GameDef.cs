using MJGameFramework.Core;
using UnityEngine;

/// <summary>
/// 通用常用
/// </summary>
namespace MJGameFrameworkHelper.Core
{
    public class GameDef : MonoSingleton<GameDef>
    {
        /// <summary>
        /// Set by CheckScreenType from the screen aspect ratio. Normal is the default when neither
        /// threshold is met.
        /// </summary>
        public enum ScreenType : byte
        {
            Normal ,
            FullScreen ,
            PAD
        }

        /// <summary>
        /// 设备分辨率类型
        /// </summary>
        public ScreenType DeviceScreen;

        /// <summary>
        /// 屏幕宽
        /// </summary>
        public float ResolutionWidth;

        /// <summary>
        /// 屏幕高
        /// </summary>
        public float ResolutionHeight;

        /// <summary>
        /// 实际可视区域 宽
        /// </summary>
        public float VisibleWidth;

        /// <summary>
        /// 缩放值   VisibleWidth / ResolutionWidth
        /// </summary>
        public float ScreenScale;

        /// <summary>
        /// 是否全面屏
        /// </summary>
        public bool IsFullScreen = false;

        /// <summary>
        /// 是否显示LOG
        /// </summary>
        public const bool ShowLog = true;

        /// <summary>
        /// 剪刀墙 size
        /// </summary>
        public Vector2 CanvasSize;

        /// <summary>
        /// The design resolution is 1125x2436, in portrait.
        /// </summary>
        protected override void Init()
        {
            SetResolution(new Vector2(1125, 2436));
        }
        /// <summary>
        /// 设置分辨率
        /// </summary>
        /// <param name="sc"></param>
        public void SetResolution(Vector2 sc)
        {
            Debug.Log("Screen w " + Screen.width + " h " + Screen.height);
            Debug.Log("Resolution Screen w " + sc.x + " h " + sc.y);
            ResolutionWidth = sc.x;
            ResolutionHeight = sc.y;
            // This is the screen width expressed in design-height units. Example: a 1080x1920
            // screen with design height 2436 gives 1080 / (1920/2436) ≈ 1370.25.
            VisibleWidth = Screen.width / (Screen.height / ResolutionHeight);
            // Using the example above, 1370.25 / 1125 ≈ 1.218. A value above 1 means the screen is
            // wider than the design.
            ScreenScale = this.VisibleWidth / this.ResolutionWidth;
            CheckScreenType();
            Vector2 screenSize = new Vector2(Screen.width, Screen.height);
            Vector2 v2 = new Vector2(ResolutionWidth, ResolutionHeight);

            // A weight of 1 makes the lerp return hlog2 exactly. The canvas therefore matches the
            // height, like CanvasScaler with match = 1.
            float wpercent = 1f;
            float wlog2 = Mathf.Log(screenSize.x / v2.x, 2);
            float hlog2 = Mathf.Log(screenSize.y / v2.y, 2);
            float lerplog2 = Mathf.Lerp(wlog2, hlog2, wpercent);
            float matchpower = Mathf.Pow(2, lerplog2);

            // Height always comes out as ResolutionHeight. Width scales with the aspect ratio; for
            // the 1080x1920 example the canvas is about 1370x2436.
            CanvasSize = screenSize / matchpower;

            Debug.LogFormat("width:{0}, height:{1} sc:{2}", CanvasSize.x, CanvasSize.y, ScreenScale);
        }
        /// <summary>
        /// 设置屏幕类型
        /// </summary>
        public void CheckScreenType()
        {
            this.IsFullScreen = false;
            this.DeviceScreen = ScreenType.Normal;
            float screenradio = Screen.height * 1.0f / Screen.width;
            // A height/width ratio of 1.9 or more counts as a full screen, for example 2436/1125 ≈
            // 2.17. The method then returns early, so a full screen is never also PAD.
            if (screenradio >= 1.9f)
            {
                this.IsFullScreen = true;
                this.DeviceScreen = ScreenType.FullScreen;
                return;
            }

            float padradio = Screen.width * 1.0f / Screen.height;
            // A width/height ratio of 0.65 or more is treated as a tablet, for example 1536x2048
            // gives 0.75.
            if (padradio >= 0.65f)
            {
                this.DeviceScreen = ScreenType.PAD;
            }
        }

        public static void DebugLog(string tag,string str)
        {
            Debug.Log(Extensions.DateTimeNowToString("yyyy-MM-dd HH:mm:ss ") +tag +" : "+ str);
        }

    }
}
