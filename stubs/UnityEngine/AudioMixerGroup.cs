// Stand-in for Unity's UnityEngine.Audio.AudioMixerGroup (Unity is not rebuilt): a named group of a mixer.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup
    {
        public AudioMixerGroup(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Read-only in this stub, unlike Unity, where name can also be set.
        /// </summary>
        public string name { get; }
    }
}
