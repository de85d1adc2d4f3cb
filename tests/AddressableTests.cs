/*
 * Checks AddressableManager, CSVDataHelper and AudioHelper against a content folder that the
 * constructor fills under Root and points Addressables.ContentPath at, with downloaded copies
 * expected under AddressablesCache in persistentDataPath. Some asserts wait for Frames calls.
 * Asserts made right after StartCoroutine rely on the stub coroutine running at once up to its
 * first frame wait, with nested enumerators run to their end.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MJGameFramework.CSV;
using MJGameFrameworkHelper.AssetHelper;
using MJGameFrameworkHelper.CSV;
using MJGameFrameworkHelper.Tool;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class AddressableTests : HostTest
    {
        private readonly string content;
        private readonly string cache;

        public AddressableTests()
        {
            // Each test gets fresh content: a CSV keyed by its ID column, two images under the one
            // ui key, and two WAV files made by Wav.
            content = Addressables.ContentPath = Path.Combine(Root, "content");
            cache = Path.Combine(Application.persistentDataPath, "AddressablesCache");
            WriteFile(Path.Combine(content, "hero.csv"), "ID,Name\n1,Ann\n");
            WriteFile(Path.Combine(content, "ui", "a.png"), "a");
            WriteFile(Path.Combine(content, "ui", "b.png"), "b");
            File.WriteAllBytes(Path.Combine(content, "theme.wav"), Wav(0.5f));
            File.WriteAllBytes(Path.Combine(content, "hit.wav"), Wav(0.1f));
        }

        [Fact]
        public void PreloadDownloadsTheRegisteredKeysAtStartAndReportsThem()
        {
            AddressableManager manager = AddressableManager.GetInstance();
            List<string> downloaded = null, failed = null;
            manager.FinishCallback = (done, fail) => { downloaded = new List<string>(done); failed = new List<string>(fail); };
            // The key nothing has no content, and the asserts below expect it in neither list, so
            // an absent key is dropped rather than reported as failed.
            manager.AddCheckAssetKeys(new List<string> { "ui", "hero", "nothing" });
            // Two frames do not finish the pass: the callback is still unset, though a progress
            // line is already logged.
            Frames(2);
            Assert.Null(downloaded);
            Assert.Contains(Logs, l => l.EndsWith("共 2 个文件，下载到第 1 个文件"));
            Frames(1);
            // Keys come back in the order they were registered.
            Assert.Equal(new[] { "ui", "hero" }, downloaded);
            Assert.Empty(failed);
            Assert.True(File.Exists(Path.Combine(cache, "ui", "b.png")));
            Assert.True(File.Exists(Path.Combine(cache, "hero.csv")));

            downloaded = null;
            // No frame runs here: the callback has already fired inside StartCoroutine with both
            // lists empty, so keys that the first pass downloaded are not reported again.
            manager.StartCoroutine(manager.CheckUpdate());
            Assert.Empty(downloaded);
            Assert.Empty(failed);
        }

        [Fact]
        public void ASecondPassReportsOnlyItsOwnFailures()
        {
            AddressableManager manager = AddressableManager.GetInstance();
            List<string> failed = null;
            manager.FinishCallback = (done, fail) => failed = new List<string>(fail);
            manager.AddCheckAssetKeys(new List<string> { "hero" });
            Frames(1);
            string hero = Path.Combine(content, "hero.csv");
            // Taking the file away before the next frame makes the pending download of hero fail.
            File.Move(hero, hero + ".away");
            Frames(1);
            Assert.Equal(new[] { "hero" }, failed);

            File.Move(hero + ".away", hero);
            // The new pass keeps its own failure list: hero, now back, must not be reported again
            // from the first pass.
            manager.StartCoroutine(manager.CheckUpdate());
            Frames(1);
            Assert.Empty(failed);
            Assert.True(File.Exists(Path.Combine(cache, "hero.csv")));
            Assert.DoesNotContain(Logs, l => l.Contains("ArgumentOutOfRangeException"));
        }

        [Fact]
        public void CheckAssetsSizesAndUpdateAssetsDownloadsGivenKeys()
        {
            AddressableManager manager = AddressableManager.GetInstance();
            Dictionary<string, long> sizes = new Dictionary<string, long>();
            // CheckAssets answers at once with the bytes each key still needs: the whole file for
            // theme, and 0 for a key with no content.
            manager.CheckAssets(new List<string> { "theme", "nothing" }, (key, size) => sizes[key] = size);
            Assert.Equal(new FileInfo(Path.Combine(content, "theme.wav")).Length, sizes["theme"]);
            Assert.Equal(0, sizes["nothing"]);

            Dictionary<string, bool> updated = new Dictionary<string, bool>();
            // UpdateAssets reports only once a frame has run, and gives false for a missing key.
            manager.UpdateAssets(new List<string> { "theme", "nothing" }, (key, ok) => updated[key] = ok);
            Assert.Empty(updated);
            Frames(1);
            Assert.True(updated["theme"]);
            Assert.False(updated["nothing"]);
            Assert.True(File.Exists(Path.Combine(cache, "theme.wav")));
            // Once theme is in the cache, the size still needed drops to 0.
            manager.CheckAssets(new List<string> { "theme" }, (key, size) => sizes[key] = size);
            Assert.Equal(0, sizes["theme"]);
        }

        [Fact]
        public async Task CsvTablesLoadFromAddressables()
        {
            // The table is indexed by the ID column's text, so row "1" holds Name Ann, and the
            // load ends with no Frames call.
            CSVTable table = await CSVDataHelper.GetInstance().LoadFromAddressable("hero");
            Assert.Equal("Ann", table["1"].GetValue("Name"));
        }

        [Fact]
        public void AudioPlaysAndCachesClipsFromAddressables()
        {
            AudioHelper audio = AudioHelper.GetInstance();
            AudioSource music = audio.gameObject.GetComponent<AudioSource>();
            // Playback starts before StartCoroutine returns; with no frame run, Time.time minus
            // the start time is 0, below either clip's length, so isPlaying holds.
            audio.StartCoroutine(audio.PlayBgmFromAddressable("theme", false));
            audio.StartCoroutine(audio.PlayEffectFromAddressable("hit", false));
            Assert.True(music.isPlaying);
            Assert.True(Assert.Single(Effects(audio)).isPlaying);
            // Calls without the second argument add a second effect source, while the music keeps
            // the theme clip.
            audio.StartCoroutine(audio.PlayBgmFromAddressable("theme"));
            audio.StartCoroutine(audio.PlayEffectFromAddressable("hit"));
            Assert.True(music.isPlaying);
            Assert.Equal("theme", music.clip.name);
            Assert.Equal("hit", Effects(audio)[1].clip.name);
            Assert.All(Effects(audio), effect => Assert.True(effect.isPlaying));

            // With the content files gone, the same keys still play and a third effect source is
            // added, so the clips come from what earlier calls kept.
            File.Delete(Path.Combine(content, "theme.wav"));
            File.Delete(Path.Combine(content, "hit.wav"));
            audio.StopBgm();
            audio.StartCoroutine(audio.PlayBgmFromAddressable("theme"));
            audio.StartCoroutine(audio.PlayEffectFromAddressable("hit"));
            Assert.True(music.isPlaying);
            Assert.Equal(3, Effects(audio).Count);
            Assert.True(Effects(audio)[2].isPlaying);

            // After StopBgm, a key with no content starts no music and adds no effect source, so
            // the count stays at 3.
            audio.StopBgm();
            audio.StartCoroutine(audio.PlayBgmFromAddressable("nothing"));
            audio.StartCoroutine(audio.PlayEffectFromAddressable("nothing"));
            Assert.False(music.isPlaying);
            Assert.Equal(3, Effects(audio).Count);
        }
    }
}
