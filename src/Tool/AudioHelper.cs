/*
 * Plays background music and sound effects on the singleton's game object. Music uses one looping
 * AudioSource made in Init. Each effect gets a new AudioSource, kept in a list that Update scans
 * to destroy finished ones. Clips come from AssetManager or Addressables and share one cache
 * dictionary. An uncached Addressables clip keeps its load handle until its effect source is
 * cleaned or stopped, or until later Addressables music replaces it. Flags gate new playback, and
 * a pause flag holds off cleanup until effects resume.
 */
using System;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using MJGameFramework.Core;
using MJGameFrameworkHelper.AssetHelper;
using DG.Tweening;

namespace MJGameFrameworkHelper.Tool
{
    public class AudioHelper : MonoSingleton<AudioHelper>
    {
        /// <summary>
        /// Checked with the per-kind flags only when a Play method starts, so clearing it stops new
        /// sounds but not ones already playing.
        /// </summary>
        public bool CanPlayAudio = true;
        public bool CanPlayEffectAudio = true;
        public bool CanPlayBgm = true;

        public float BgVolume { get; set; }
        /// <summary>
        /// Applied to each effect source when it is created, and to live ones by SetEffectVolume.
        /// </summary>
        public float EffectVolume { get; set; }

        /// <summary>
        /// AssetManager methods key clips by fileName+bundleName+acName joined with no separator,
        /// e.g. "music"+"clip"+"button" gives "musicclipbutton". Addressables methods key by
        /// fileName alone. No member of this class removes entries.
        /// </summary>
        private Dictionary<string, AudioClip> _audioCache = new Dictionary<string, AudioClip>();

        /// <summary>
        /// Created in Init, so every music method depends on Init having run.
        /// </summary>
        private AudioSource _bgAudio;

        private List<AudioSource> _effectAudio = new List<AudioSource>();

        // Addressable clips that the cache does not hold keep their handles while a source uses them.
        private Dictionary<AudioSource, AsyncOperationHandle<AudioClip>> _effectHandles = new Dictionary<AudioSource, AsyncOperationHandle<AudioClip>>();
        private AsyncOperationHandle<AudioClip> _bgmHandle;

        private bool _effPaused;
        /// <summary>
        /// Calls base.Init first, then sets both volumes to 1 and builds the listener and the music
        /// source.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            BgVolume = 1f;
            EffectVolume = 1f;
            gameObject.AddComponent<AudioListener>();
            _bgAudio = gameObject.AddComponent<AudioSource>();
            _bgAudio.playOnAwake = true;
            _bgAudio.loop = true;
            _bgAudio.volume = BgVolume;
        }
        /// <summary>
        /// 清理失活的effect
        /// </summary>
        void Update()
        {
            // A paused source also reports isPlaying false, so nothing is cleaned until ResumeEff.
            if (_effPaused)
            {
                return;
            }
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _effectAudio.Count - 1; i >= 0; --i)
            {
                if (!_effectAudio[i].isPlaying)
                {
                    // The handle is released before the source is destroyed, while the source
                    // still works as the dictionary key.
                    ReleaseEffectHandle(_effectAudio[i]);
                    Destroy(_effectAudio[i]);
                    _effectAudio.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Loads synchronously and returns the new source so the caller can pass it to
        /// StopEffectAudio. Returns null when a flag blocks playback or acName is empty. A failed
        /// load still creates a source with a null clip.
        /// </summary>
        public AudioSource PlayEffect(string fileName, string bundleName, string acName, string suffix = ".wav", bool ifCache = true, bool ifLoop = false)
        {
            if (!CanPlayAudio || !CanPlayEffectAudio)
            {
                return null;
            }
            if (string.IsNullOrEmpty(acName))
            {
                return null;
            }
            AudioClip ac;
            if (_audioCache.ContainsKey(fileName + bundleName + acName))
            {
                ac = _audioCache[fileName + bundleName + acName];
            }
            else
            {
                // The two branches differ only in the last argument passed to LoadObject.
                if (AssetManager.CurPlayMode == AssetManager.PlayMode.UseAssetDatabase)
                {
                    ac = AssetManager.GetInstance().LoadObject<AudioClip>(fileName, bundleName, acName, false, suffix, true);
                }
                else
                {
                    ac = AssetManager.GetInstance().LoadObject<AudioClip>(fileName, bundleName, acName, false, suffix, false);
                }
                // A null result from the load is not cached, so a later call loads it again.
                if (ifCache && ac != null)
                {
                    _audioCache.Add(fileName + bundleName + acName, ac);
                }
            }

            // Each call adds its own component, so overlapping effects play at the same time.
            AudioSource tmp = gameObject.AddComponent<AudioSource>();
            tmp.volume = EffectVolume;
            tmp.clip = ac;
            // A looping source keeps isPlaying true, so Update never removes it. Only
            // StopEffectAudio ends it.
            tmp.loop = ifLoop;
            tmp.Play();
            _effectAudio.Add(tmp);
            return tmp;
        }
        /// <summary>
        /// 播放音乐
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="bundleName"></param>
        /// <param name="ifCache"></param>
        /// <param name="ifLoop"></param>
        /// <returns></returns>
        public IEnumerator PlayBgm(string fileName, string bundleName, string acName, string suffix = ".wav", bool ifCache = true, bool ifLoop = true)
        {

            if (!CanPlayAudio || !CanPlayBgm)
            {
                yield break;
            }
            if (string.IsNullOrEmpty(acName))
            {
                yield break;
            }
            AudioClip acTmp = null;
            if (_audioCache.ContainsKey(fileName + bundleName + acName))
            {
                acTmp = _audioCache[fileName + bundleName + acName];
            }
            else
            {
                acTmp = AssetManager.GetInstance().LoadObject<AudioClip>(fileName, bundleName, acName, false, suffix, false);
                // The clip is already loaded at this point; yielding it only delays the rest by
                // one frame.
                yield return acTmp;
                // Another call may have cached the clip during that frame; a null clip is not cached.
                if (ifCache && acTmp != null)
                {
                    _audioCache[fileName + bundleName + acName] = acTmp;
                }
            }
            // Replaces the music clip; Play restarts it from the start. A failed load leaves the
            // clip null.
            _bgAudio.clip = acTmp;
            _bgAudio.loop = ifLoop;
            _bgAudio.Play();
            yield return null;
        }

        /// <summary>
        /// 播放音效
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="ifCache"></param>
        /// <param name="ifLoop"></param>
        /// <returns></returns>
        public IEnumerator PlayEffectFromAddressable(string fileName, bool ifCache = true, bool ifLoop = false)
        {
            if (!CanPlayAudio || !CanPlayEffectAudio)
            {
                yield break;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                yield break;
            }
            AudioClip ac;
            AsyncOperationHandle<AudioClip> opHandle = default;
            if (_audioCache.ContainsKey(fileName))
            {
                ac = _audioCache[fileName];
            }
            else
            {
                opHandle = Addressables.LoadAssetAsync<AudioClip>(fileName);
                yield return opHandle;

                // On failure the handle is released and no source is created.
                if (opHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    ac = opHandle.Result;
                    // The cache keeps the handle, so the clip stays loaded. When a load that
                    // started at the same time has cached it already, this clip is not cached.
                    if (ifCache)
                    {
                        // If two loads of one key start together, the first to finish adds the
                        // clip. The second gets false here, so its handle is kept with its source
                        // below.
                        ifCache = _audioCache.TryAdd(fileName, ac);
                    }
                }
                else
                {
                    Addressables.ReleaseInstance(opHandle);
                    yield break;
                }
            }

            AudioSource tmp = gameObject.AddComponent<AudioSource>();
            tmp.volume = EffectVolume;
            tmp.clip = ac;
            tmp.loop = ifLoop;
            tmp.Play();
            _effectAudio.Add(tmp);
            // An uncached clip's handle is released once this effect is cleaned or stopped.
            if (!ifCache && opHandle.IsValid())
            {
                _effectHandles.Add(tmp, opHandle);
            }
            yield break;
        }
        /// <summary>
        /// 播放BGM
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="ifCache"></param>
        /// <param name="ifLoop"></param>
        /// <returns></returns>
        public IEnumerator PlayBgmFromAddressable(string fileName, bool ifCache = true, bool ifLoop = true)
        {

            if (!CanPlayAudio || !CanPlayBgm)
            {
                yield break;
            }
            if (string.IsNullOrEmpty(fileName))
            {
                yield break;
            }
            AudioClip ac;
            AsyncOperationHandle<AudioClip> opHandle = default;
            if (_audioCache.ContainsKey(fileName))
            {
                ac = _audioCache[fileName];
            }
            else
            {
                opHandle = Addressables.LoadAssetAsync<AudioClip>(fileName);
                yield return opHandle;
                if (opHandle.Status == AsyncOperationStatus.Succeeded)
                {
                    ac = opHandle.Result;
                    if (ifCache)
                    {
                        ifCache = _audioCache.TryAdd(fileName, ac);
                    }
                }
                else
                {
                    Addressables.ReleaseInstance(opHandle);
                    yield break;
                }

            }
            // The music keeps an uncached clip's handle until other music from Addressables
            // replaces it.
            if (_bgmHandle.IsValid())
            {
                Addressables.ReleaseInstance(_bgmHandle);
            }
            // After an uncached load this keeps the new handle. After a cache hit opHandle is
            // default, so _bgmHandle becomes default either way.
            _bgmHandle = ifCache ? default : opHandle;
            _bgAudio.clip = ac;
            _bgAudio.loop = ifLoop;
            _bgAudio.Play();
        }

        /// <summary>
        /// Pause, resume and stop affect only the music source. StopBgm keeps the clip and any held
        /// handle.
        /// </summary>
        public void PauseBgm()
        {
            _bgAudio.Pause();
        }

        public void ResumeBgm()
        {
            _bgAudio.UnPause();
        }
        /// <summary>
        /// 停止BGM播放
        /// </summary>
        public void StopBgm()
        {
            _bgAudio.Stop();
        }

        /// <summary>
        /// The flag is set first so Update stops cleaning sources that report not playing.
        /// </summary>
        public void PauseEff()
        {
            _effPaused = true;
            for (int i = _effectAudio.Count - 1; i >= 0; --i)
            {
                _effectAudio[i].Pause();
            }
        }

        /// <summary>
        /// PlayEffect does not check the pause flag, so effects started during a pause play
        /// normally. Any that finish stay in the list until this runs.
        /// </summary>
        public void ResumeEff()
        {
            _effPaused = false;
            for (int i = _effectAudio.Count - 1; i >= 0; --i)
            {
                _effectAudio[i].UnPause();
            }
        }

        /// <summary>
        /// A source missing from the list still has its handle released and is destroyed.
        /// </summary>
        public void StopEffectAudio(AudioSource tmp)
        {
            if (tmp == null)
            {
                return;
            }
            if (_effectAudio.Contains(tmp))
            {
                _effectAudio.Remove(tmp);
            }
            ReleaseEffectHandle(tmp);
            Destroy(tmp);
        }

        /// <summary>
        /// Remove with out finds and drops the entry in one lookup. It does nothing for sources
        /// whose clip came from the cache or AssetManager.
        /// </summary>
        private void ReleaseEffectHandle(AudioSource tmp)
        {
            AsyncOperationHandle<AudioClip> handle;
            if (_effectHandles.Remove(tmp, out handle))
            {
                Addressables.ReleaseInstance(handle);
            }
        }

        public void PauseAll()
        {
            PauseBgm();
            PauseEff();
        }

        public void ReusmeAll()
        {
            ResumeBgm();
            ResumeEff();
        }

        /// <summary>
        /// 设置背景音乐播放声音
        /// </summary>
        /// <param name="v"></param>
        public void SetBgmVolume(float v)
        {
            BgVolume = v;
            _bgAudio.volume = v;
        }

        /// <summary>
        /// 设置effect播放声音
        /// </summary>
        /// <param name="v"></param>
        public void SetEffectVolume(float v)
        {
            EffectVolume = v;
            for (int i = 0; i < _effectAudio.Count; ++i)
            {
                _effectAudio[i].volume = EffectVolume;
            }
        }

        /// <summary>
        /// 设置BGM在某段时间的播放声音
        /// </summary>
        /// <param name="v"></param>
        /// <param name="t"></param>
        public void SetBgmVolumeByTime(float v, float t)
        {
            BgVolume = v;
            _bgAudio.DOFade(v, t);
        }

        /// <summary>
        /// 普通按钮点击音效
        /// </summary>
        public void NormalBtClickClip()
        {
            // Looks up cache key "musicclipbutton" and caches the clip after its first successful
            // load.
            PlayEffect("music", "clip", "button", ".mp3");
        }

        /// <summary>
        /// Overwrites any entry. The key must match the form the Play methods look up, so fileName
        /// alone for Addressables methods, or the joined names for the others.
        /// </summary>
        public void CacheAudioClip(string fileName, AudioClip clip)
        {
            if (!string.IsNullOrEmpty(fileName) && clip != null)
            {
                _audioCache[fileName] = clip;
            }

        }
    }
}
