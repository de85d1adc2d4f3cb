/*
 * Tests of GameDef screen fitting and tagged logging, of UserFileData and MMKVWrapper storage and
 * file moves, and of the FrameRate display. HostTest sets a 1080x1920 screen before each test,
 * which produces the first expected canvas values. Later the test assigns new values to Screen and
 * calls SetResolution again, showing that the screen type follows the new size.
 * MMKVWrapper.ContainsKey returns 1 or 0 and is used to check a key before and after clearing.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MJGameFrameworkHelper.Core;
using MJGameFrameworkHelper.MMKV;
using MJGameFrameworkHelper.Tool;
using UnityEngine;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class CoreTests : HostTest
    {
        /// <summary>
        /// 1370.25 is 1080 × 2436 / 1920, the 1080x1920 screen widened to keep its aspect on a
        /// canvas 2436 high.
        /// </summary>
        [Fact]
        public void ScreenFitComputesTheCanvasAndTheTypeAndFollowsANewScreen()
        {
            GameDef def = GameDef.GetInstance();
            Assert.Equal(1370.25, def.VisibleWidth, 0.01);
            Assert.Equal(1.218, def.ScreenScale, 0.001);
            Assert.Equal(1370.25, def.CanvasSize.x, 0.5);
            Assert.Equal(2436, def.CanvasSize.y, 0.5);
            Assert.Equal(GameDef.ScreenType.Normal, def.DeviceScreen);

            // The expected types by width-to-height ratio: 1125/2436 ≈ 0.46 is FullScreen,
            // 1536/2048 = 0.75 is PAD, and the default 1080/1920 = 0.5625 is Normal.
            Screen.width = 1125;
            Screen.height = 2436;
            def.SetResolution(new Vector2(1125, 2436));
            Assert.Equal(GameDef.ScreenType.FullScreen, def.DeviceScreen);
            Assert.True(def.IsFullScreen);

            Screen.width = 1536;
            Screen.height = 2048;
            def.SetResolution(new Vector2(1125, 2436));
            Assert.Equal(GameDef.ScreenType.PAD, def.DeviceScreen);
            Assert.False(def.IsFullScreen);
        }

        [Fact]
        public void TaggedLogPrintsTheTimeTheTagAndTheText()
        {
            // The logged line must be a yyyy-MM-dd HH:mm:ss timestamp followed by the tag, " : "
            // and the text.
            GameDef.DebugLog("Shop", "opened");
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d Shop : opened$"), Logs.Last());
        }

        /// <summary>
        /// Each typed setter must round-trip through its getter, an absent key must return the
        /// default passed in, and removal names the key together with a type name.
        /// </summary>
        [Fact]
        public void UserDataStoresReadsAndRemovesValues()
        {
            UserFileData data = UserFileData.GetInstance();
            data.SetBoolForKey("bool", true);
            data.SetIntForKey("int", 7);
            data.SetLongForKey("long", long.MaxValue);
            data.SetFloatForKey("float", 1.5f);
            data.SetDoubleForKey("double", 2.25);
            data.SetStringForKey("string", "text");
            data.SetIntForKeyExtra("intExtra", 9);
            data.SetStringForKeyExtra("stringExtra", "more");

            Assert.True(data.GetBoolForKey("bool"));
            Assert.Equal(7, data.GetIntForKey("int"));
            Assert.Equal(long.MaxValue, data.GetLongForKey("long"));
            Assert.Equal(1.5f, data.GetFloatForKey("float"));
            Assert.Equal(2.25, data.GetDoubleForKey("double"));
            Assert.Equal("text", data.GetStringForKey("string"));
            Assert.Equal(9, data.GetIntForKeyExtra("intExtra"));
            Assert.Equal("more", data.GetStringForKeyExtra("stringExtra"));

            // Nothing was stored under "absent", so each getter returns its second argument.
            Assert.True(data.GetBoolForKey("absent", true));
            Assert.Equal(3L, data.GetLongForKey("absent", 3));
            Assert.Equal(0.5, data.GetDoubleForKey("absent", 0.5));
            Assert.Equal("none", data.GetStringForKeyExtra("absent", "none"));

            data.RemoveValueForKey("int", "Int");
            Assert.Equal(-1, data.GetIntForKey("int", -1));
            Assert.Equal(1, MMKVWrapper.ContainsKey("string"));
            // ClearAll also removes keys written by the string setter, so ContainsKey goes from 1
            // to 0.
            data.ClearAll();
            Assert.Equal(0, MMKVWrapper.ContainsKey("string"));
        }

        /// <summary>
        /// FileMove replaces an existing target. CheckFileIsRename leaves both files alone when the
        /// new name is taken and renames only when that name is free.
        /// </summary>
        [Fact]
        public void UserDataFilesAreMovedAndRenamedOnlyWhenTheTargetIsFree()
        {
            string dir = Path.Combine(Root, "files");
            WriteFile(Path.Combine(dir, "a.dat"), "new");
            WriteFile(Path.Combine(dir, "b.dat"), "old");
            MMKVWrapper.FileMove(dir, dir, "a.dat", "b.dat");
            Assert.False(File.Exists(Path.Combine(dir, "a.dat")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "b.dat")));

            WriteFile(Path.Combine(dir, "c.dat"), "c");
            // b.dat exists, so c.dat is not renamed and b.dat keeps "new".
            MMKVWrapper.CheckFileIsRename(dir, "c.dat", "b.dat");
            Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "b.dat")));
            MMKVWrapper.CheckFileIsRename(dir, "c.dat", "d.dat");
            Assert.Equal("c", File.ReadAllText(Path.Combine(dir, "d.dat")));
            Assert.False(File.Exists(Path.Combine(dir, "c.dat")));
        }

        [Fact]
        public void FrameRateShowsTheRateOfTheFrames()
        {
            // Adding FrameRate sets the target rate to 60. Ten frames of 1/60 s each then draw one
            // label, "FPS: " followed by a rate within 0.5 of 60.
            new GameObject("fps").AddComponent<FrameRate>();
            Assert.Equal(60, Application.targetFrameRate);
            Frames(10);
            string label = GUI.LabelsDrawn.Single();
            Assert.StartsWith("FPS: ", label);
            Assert.Equal(60, float.Parse(label.Substring(5)), 0.5);
        }
    }
}
