/*
 * Tests of AudioHelper and EventTriggerListener. Effects and music play from WAV entries in
 * bundles under StreamingAssets/music, and the tests check volumes and pauses on the returned
 * AudioSources and read the effect list through HostTest.Effects. Frames advances time by 1/60 s
 * per frame, so clip lengths and fades are measured in frames. The button test checks that pointer
 * events reach registered handlers, play the "button" clip from music/clip.ab and scale the
 * pressed object.
 */
using System.Collections.Generic;
using System.IO;
using MJGameFrameworkHelper.AssetHelper;
using MJGameFrameworkHelper.Tool;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MJGameFrameworkHelper.Tests
{
    public class AudioEventTests : HostTest
    {
        /// <summary>
        /// Each effect gets its own AudioSource, which stays in the effect list until it finishes.
        /// Clips are cached, so the clip can be played again after its bundle is gone.
        /// </summary>
        [Fact]
        public void EffectsPlayFromABundleAreCachedAndCleanedOnceFinished()
        {
            string bundle = WriteBundle("music", "sfx.ab", ("hit.wav", Wav(0.1f)), ("loop.wav", Wav(0.1f)));
            AudioHelper audio = AudioHelper.GetInstance();
            audio.SetEffectVolume(0.5f);
            AudioSource hit = audio.PlayEffect("music", "sfx", "hit");
            Assert.True(hit.isPlaying);
            Assert.Equal(0.5f, hit.volume);
            // Wav(0.1f) writes 800 one-byte samples at 8000 Hz, which makes a clip 0.1 s long.
            Assert.Equal(0.1f, hit.clip.length, 0.001);

            // The bundle is disposed and its file deleted, so getting the same clip object back
            // shows it came from the helper's cache.
            AssetManager.GetInstance().DisposeAssetBundle("music");
            File.Delete(bundle);
            AudioSource again = audio.PlayEffect("music", "sfx", "hit");
            Assert.Same(hit.clip, again.clip);

            WriteBundle("music", "sfx.ab", ("loop.wav", Wav(0.1f)));
            AudioSource loop = audio.PlayEffect("music", "sfx", "loop", ".wav", true, true);
            // Changing the effect volume also reaches sources that are already playing, not only
            // new ones.
            audio.SetEffectVolume(0.2f);
            Assert.Equal(0.2f, again.volume);
            audio.PauseEff();
            // Ten paused frames (about 0.17 s) are longer than the 0.1 s clip, yet all three
            // sources are still listed, so paused time does not count toward finishing.
            Frames(10);
            audio.ResumeEff();
            Assert.Equal(new[] { hit, again, loop }, Effects(audio));
            Assert.All(Effects(audio), effect => Assert.True(effect.isPlaying));
            // Ten more frames of playback end hit and again, and only the looping source stays
            // listed until it is stopped.
            Frames(10);
            Assert.Equal(new[] { loop }, Effects(audio));
            audio.StopEffectAudio(loop);
            Assert.Empty(Effects(audio));

            // PlayEffect returns null both when CanPlayAudio is false and when the clip name is
            // empty.
            audio.CanPlayAudio = false;
            Assert.Null(audio.PlayEffect("music", "sfx", "hit"));
            audio.CanPlayAudio = true;
            Assert.Null(audio.PlayEffect("music", "sfx", ""));
        }

        /// <summary>
        /// PlayBgm is a coroutine, so it has to be started with StartCoroutine and stepped with
        /// frames. The music source is the AudioSource on the helper's own GameObject.
        /// </summary>
        [Fact]
        public void MusicLoopsPausesResumesAndFadesToAVolume()
        {
            WriteBundle("music", "bgm.ab", ("theme.wav", Wav(0.5f)));
            AudioHelper audio = AudioHelper.GetInstance();
            AudioSource music = audio.gameObject.GetComponent<AudioSource>();
            audio.StartCoroutine(audio.PlayBgm("music", "bgm", "theme"));
            Assert.False(music.isPlaying);
            Frames(1);
            // One frame sets a clip named after the asset, and the test expects it to be playing
            // 60 frames later.
            Assert.Equal("theme", music.clip.name);
            Frames(60);
            Assert.True(music.isPlaying);

            audio.PauseAll();
            Assert.False(music.isPlaying);
            audio.ReusmeAll();
            Assert.True(music.isPlaying);

            // This fades to 0.2 over 0.5 s. After 15 frames (0.25 s) the volume lies between the
            // old level and the target, and after 35 frames (about 0.58 s) it has reached 0.2.
            audio.SetBgmVolumeByTime(0.2f, 0.5f);
            Frames(15);
            Assert.InRange(music.volume, 0.21f, 0.99f);
            Frames(20);
            Assert.Equal(0.2f, music.volume, 0.001);

            audio.StopBgm();
            // With CanPlayBgm false, PlayBgm must leave the music stopped.
            audio.CanPlayBgm = false;
            audio.StartCoroutine(audio.PlayBgm("music", "bgm", "theme"));
            Frames(2);
            Assert.False(music.isPlaying);
        }

        /// <summary>
        /// RigisterButtonEvent adds an EventTriggerListener to the object. A click passes the
        /// object to the handler and plays the button clip, and press and release animate the local
        /// scale.
        /// </summary>
        [Fact]
        public void ButtonEventsReachTheirHandlerPlayTheClickAndAnimateThePress()
        {
            WriteBundle("music", "clip.ab", ("button.wav", Wav(0.5f)));
            GameObject bt = new GameObject("bt");
            GameObject clicked = null;
            EventTriggerListener.RigisterButtonEvent(bt, go => clicked = go);
            EventTriggerListener listener = bt.GetComponent<EventTriggerListener>();
            listener.OnPointerClick(new PointerEventData());
            Assert.Same(bt, clicked);
            Assert.Equal("button", Assert.Single(Effects(AudioHelper.GetInstance())).clip.name);

            listener.OnPointerDown(new PointerEventData());
            // Seven frames after the press the scale is 0.95, and four frames after the release it
            // is back to one.
            Frames(7);
            Assert.Equal(new Vector3(0.95f, 0.95f, 0.95f), bt.transform.localScale);
            listener.OnPointerUp(new PointerEventData());
            Frames(4);
            Assert.Equal(Vector3.one, bt.transform.localScale);

            // After the pointer leaves, a scale set by hand holds for 20 frames and is back to one
            // by frame 35.
            listener.OnPointerExit(new PointerEventData());
            bt.transform.localScale = new Vector3(2, 2, 2);
            Frames(20);
            Assert.Equal(new Vector3(2, 2, 2), bt.transform.localScale);
            Frames(15);
            Assert.Equal(Vector3.one, bt.transform.localScale);

            int second = 0;
            // A second registration on the same object replaces the first handler, so the next
            // click moves only the counter.
            EventTriggerListener.RigisterButtonEvent(bt, go => second++, 1, false);
            clicked = null;
            listener.OnPointerClick(new PointerEventData());
            Assert.Null(clicked);
            Assert.Equal(1, second);

            List<EventTriggerType> seen = new List<EventTriggerType>();
            EventTriggerType[] types = { EventTriggerType.OnDown, EventTriggerType.OnEnter, EventTriggerType.OnExit, EventTriggerType.OnUp, EventTriggerType.OnSelect, EventTriggerType.OnUpdateSelect };
            // One handler is registered per trigger type, and the matching events fire in the same
            // order, so the types must be recorded in that order.
            foreach (EventTriggerType type in types)
                EventTriggerListener.RigisterButtonEvent(bt, go => seen.Add(type), 1, false, new Vector3(), type);
            listener.OnPointerDown(new PointerEventData());
            listener.OnPointerEnter(new PointerEventData());
            listener.OnPointerExit(new PointerEventData());
            listener.OnPointerUp(new PointerEventData());
            listener.OnSelect(new BaseEventData());
            listener.OnUpdateSelected(new BaseEventData());
            Assert.Equal(types, seen);
        }
    }
}
