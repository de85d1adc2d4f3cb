/*
 * Tests of table and asset loading: CSVDataHelper saves and reads a CSV table from a folder, from
 * Resources and from a bundle, and AssetManager loads bundles, objects, atlas sprites and
 * sub-assets. They run both from built bundles and, in editor mode, from loose files under
 * Assets/GameRes. Each bundle is a zip that HostTest.WriteBundle writes under StreamingAssets, and
 * Frames steps the engine so that callbacks deferred to the next frame can be seen. The bundle
 * test relies on AssetManager keeping a loaded bundle until DisposeAssetBundle.
 */
using System.IO;
using MJGameFramework.CSV;
using MJGameFrameworkHelper.AssetHelper;
using MJGameFrameworkHelper.CSV;
using UnityEngine;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class AssetTests : HostTest
    {
        /// <summary>
        /// A header row, a type row and two data rows, with mixed CRLF and LF endings. Ann's note
        /// is quoted and holds doubled quotes and a comma, and Bob's note is empty, so the parser
        /// must handle quoting and empty trailing fields.
        /// </summary>
        private const string Hero = "ID,Name,Note\r\nint,string,string\r\n1,Ann,\"says \"\"hi, all\"\"\"\n2,Bob,\n";

        /// <summary>
        /// Loading by name and folder must agree with loading by full path, and a missing or
        /// malformed file must give null instead of a table.
        /// </summary>
        [Fact]
        public void CsvTablesSaveAndLoadBackFromAFile()
        {
            CSVDataHelper csv = CSVDataHelper.GetInstance();
            string dir = Path.Combine(Root, "tables");
            Directory.CreateDirectory(dir);
            csv.Save(CSVTable.CreateTable("hero", Hero), "hero", dir);

            CSVTable byName = csv.Load("hero", dir);
            CSVTable byPath = csv.Load(Path.Combine(dir, "hero.csv"));
            Assert.Equal("says \"hi, all\"", byName["1"].GetValue("Note"));
            // The type row is kept as a row too, keyed by its first cell "int", ahead of rows 1
            // and 2.
            Assert.Equal(new[] { "int", "1", "2" }, byName.DataObjDic.Keys);
            Assert.Equal(byName.GetContent(), byPath.GetContent());

            Assert.Null(csv.Load("missing", dir));
            // The quote opened before "open" is never closed, and both loaders are expected to
            // return null for it.
            WriteFile(Path.Combine(dir, "broken.csv"), "ID,Name\n1,\"open");
            Assert.Null(csv.Load("broken", dir));
            Assert.Null(csv.Load(Path.Combine(dir, "broken.csv")));
        }

        /// <summary>
        /// The same CSV text is reached through Assets/Resources/tables and through the bundle
        /// tables/hero.ab, each named without its extension.
        /// </summary>
        [Fact]
        public void CsvTablesLoadFromResourcesAndFromABundle()
        {
            WriteFile(Path.Combine(Application.dataPath, "Resources", "tables", "hero.csv"), Hero);
            WriteBundle("tables", "hero.ab", ("hero.csv", Text(Hero)));

            Assert.Equal("Ann", CSVDataHelper.GetInstance().LoadFromResources("tables", "hero")["1"].GetValue("Name"));
            Assert.Equal("Bob", CSVDataHelper.GetInstance().LoadFromAssetBundle("tables", "hero", "hero")["2"].GetValue("Name"));
        }

        /// <summary>
        /// Follows one bundle through its life: the load callback comes a frame later, a missing
        /// name gives null, and the cached bundle outlives a rewrite of its file until it is
        /// disposed. A load that failed is not remembered.
        /// </summary>
        [Fact]
        public void AssetBundlesLoadObjectsSpritesAndLoadersAndAreDisposed()
        {
            // The text lines inside the atlas and sheet entries name the sprites they hold, so
            // icons holds a and b and sheet holds s1 and s2.
            WriteBundle("ui", "main.ab", ("logo.txt", Text("v1")), ("icons.spriteatlas", Text("a\nb\n")), ("sheet.png", Text("s1\ns2\n")));
            AssetManager assets = AssetManager.GetInstance();
            string loaded = null;
            assets.LoadAssetBundle("ui", "main", name => loaded = name);
            // The callback does not run inside LoadAssetBundle. After one frame it receives
            // "ui/main.ab", which is the folder and bundle name plus ".ab".
            Assert.Null(loaded);
            Frames(1);
            Assert.Equal("ui/main.ab", loaded);

            Assert.Equal("v1", assets.LoadObject<TextAsset>("ui", "main", "logo").text);
            Assert.Null(assets.LoadObject<TextAsset>("ui", "main", "absent"));
            Assert.Equal("b", assets.LoadSpriteFromSpriteAtlas("ui", "main", "icons", "b").name);
            Assert.Null(assets.LoadSpriteFromSpriteAtlas("ui", "main", "icons", "c"));
            Assert.Equal("s2", assets.LoadObjectFromAssetBundleSubAssets<Sprite>("ui", "main", "sheet", "s2", false).name);

            // Passing false as the third argument runs the callback at once, and leaving it out
            // defers the callback to the next frame.
            string sync = null, async = null;
            assets.LoadSingleABLoader("ui/main.ab", name => sync = name, false);
            assets.LoadSingleABLoader("ui/main.ab", name => async = name);
            Assert.Equal("ui/main.ab", sync);
            Assert.Null(async);
            Frames(1);
            Assert.Equal("ui/main.ab", async);

            // The file now says v2, but the next load still reads v1 from the cached bundle; only
            // after DisposeAssetBundle does LoadObject open the file again.
            WriteBundle("ui", "main.ab", ("logo.txt", Text("v2")));
            Assert.Equal("v1", assets.LoadObject<TextAsset>("ui", "main", "logo").text);
            assets.DisposeAssetBundle("ui");
            Assert.Equal("v2", assets.LoadObject<TextAsset>("ui", "main", "logo").text);

            loaded = null;
            // late.ab does not exist yet, so no callback comes. Once the file is written, a second
            // request succeeds, which shows the failed load was not kept.
            assets.LoadAssetBundle("ui", "late", name => loaded = name);
            Frames(1);
            Assert.Null(loaded);
            WriteBundle("ui", "late.ab", ("logo.txt", Text("v3")));
            assets.LoadAssetBundle("ui", "late", name => loaded = name);
            Frames(1);
            Assert.Equal("ui/late.ab", loaded);
            Assert.Equal("v3", assets.LoadObject<TextAsset>("ui", "late", "logo").text);
        }

        /// <summary>
        /// With PlayMode.UseAssetDatabase the same calls read loose files under
        /// Assets/GameRes/&lt;folder&gt;, and the load callback runs at once instead of on the next
        /// frame.
        /// </summary>
        [Fact]
        public void EditorModeLoadsTheSameCallsFromAssetsGameRes()
        {
            AssetManager.CurPlayMode = AssetManager.PlayMode.UseAssetDatabase;
            string gameRes = Path.Combine(Application.dataPath, "GameRes");
            WriteFile(Path.Combine(gameRes, "ui", "logo.prefab"), "");
            WriteFile(Path.Combine(gameRes, "ui", "main", "panel.prefab"), "");
            WriteFile(Path.Combine(gameRes, "ui", "icons.spriteatlas"), "a\nb\n");
            WriteFile(Path.Combine(gameRes, "ui", "sheet.png"), "s1\ns2\n");
            WriteFile(Path.Combine(gameRes, "ui", "main", "sheet.png"), "m1\n");
            AssetManager assets = AssetManager.GetInstance();

            string loaded = null;
            assets.LoadAssetBundle("ui", "main", name => loaded = name);
            Assert.Equal("ui/main.ab", loaded);
            // logo.prefab sits in ui, not in ui/main, yet the test expects it to be found for
            // bundle main.
            Assert.Equal("logo", assets.LoadObject<GameObject>("ui", "main", "logo").name);
            Assert.Null(assets.LoadObject<GameObject>("ui", "main", "absent"));
            Assert.Equal("b", assets.LoadSpriteFromSpriteAtlas("ui", "main", "icons", "b").name);
            // Naming the bundle after its folder, "ui", reads ui/sheet.png, while "main" reads
            // ui/main/sheet.png. So s2 is found only through the first and m1 only through the
            // second.
            Assert.Equal("s2", assets.LoadObjectFromAssetBundleSubAssets<Sprite>("ui", "ui", "sheet", "s2", false).name);
            Assert.Equal("m1", assets.LoadObjectFromAssetBundleSubAssets<Sprite>("ui", "main", "sheet", "m1", false).name);
            Assert.Null(assets.LoadObjectFromAssetBundleSubAssets<Sprite>("ui", "main", "sheet", "s2", false));
            // No asset x exists, yet the test expects the GameObject named by the sub-asset
            // argument, ui/main/panel.prefab.
            Assert.Equal("panel", assets.LoadObjectFromAssetBundleSubAssets<GameObject>("ui", "main", "x", "panel", false).name);
        }
    }
}
