// Stand-in for the Unity engine (not Unity itself): audio sources keep their clip, volume, loop
// and playing state; nothing is heard.
namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        public float time;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float reverbZoneMix = 1f;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        public float dopplerLevel = 1f;
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public bool isPlaying { get; private set; }
        /// <summary>The last clip started by PlayOneShot.</summary>
        public AudioClip lastOneShot;

        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c, float volumeScale) { lastOneShot = c; }
    }

    public class GraphicsBuffer { }
}

namespace UnityEngine.PlayerLoop
{
    public struct Initialization { }
}
