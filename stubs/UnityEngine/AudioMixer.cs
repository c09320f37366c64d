// Stand-in for Unity's UnityEngine.Audio.AudioMixer (Unity is not rebuilt): holds its groups
// and searches them by name for the generated AudioService.InitializeMixer().
using System.Linq;

namespace UnityEngine.Audio
{
    public class AudioMixer
    {
        private readonly AudioMixerGroup[] _groups;

        public AudioMixer(params AudioMixerGroup[] groups)
        {
            _groups = groups;
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return _groups.Where(g => g.name.Contains(subPath)).ToArray();
        }
    }
}
