// Stand-in for Unity's AudioSource and AudioClip (not the real engine): no sound; playback time runs on the simulated clock.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public float time { get; set; }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }

            time = 0f;
            isPlaying = true;
        }

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        private void Update()
        {
            if (!isPlaying)
            {
                return;
            }

            if (clip == null)
            {
                Stop();
                return;
            }

            // Playback always stops at the clip end: this stub lacks Unity's AudioSource.loop.
            time += Time.deltaTime;
            if (time >= clip.length)
            {
                Stop();
            }
        }
    }
}
