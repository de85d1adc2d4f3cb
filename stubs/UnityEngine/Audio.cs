// Stand-in for UnityEngine's audio (AudioSource, AudioListener): nothing is heard; a source plays
// for its clip's length in Time.time, or for ever when it loops, and is silent once its clip is unloaded.
namespace UnityEngine
{
    public class AudioListener : Behaviour
    {
    }

    public class AudioSource : Behaviour
    {
        private bool playing;
        private bool paused;
        private float startTime;
        private float pauseTime;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>False while paused, once the clip is unloaded, and once a clip that does not loop has played its length.</summary>
        public bool isPlaying => playing && !paused && !clip.destroyed && (loop || Time.time - startTime < clip.length);

        public void Play()
        {
            playing = clip != null;
            paused = false;
            startTime = Time.time;
        }

        public void Pause()
        {
            if (playing && !paused)
            {
                paused = true;
                pauseTime = Time.time;
            }
        }

        public void UnPause()
        {
            if (paused)
            {
                paused = false;
                startTime += Time.time - pauseTime;
            }
        }

        public void Stop()
        {
            playing = false;
            paused = false;
        }
    }
}
