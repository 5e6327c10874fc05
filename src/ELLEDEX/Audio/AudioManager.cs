using System.Collections.Generic;
using LB_Utility.Singletons;
using UnityEngine.Audio;

namespace ELLEDEX.Audio
{
    public class AudioManager : MonoBehaviourSingleton<AudioManager>
    {
        private readonly List<AudioMixerSnapshot> m_liActiveAudioSnapshots = new List<AudioMixerSnapshot>();

        public AudioMixerSnapshot CurrentAudioSnapshot => m_liActiveAudioSnapshots.Count > 0 ? m_liActiveAudioSnapshots[^1] : null;

        public void AddActiveAudioSnapshot(AudioMixerSnapshot _snapshot, float _fTransitionTime)
        {
            if (_snapshot == null)
            {
                return;
            }

            m_liActiveAudioSnapshots.Remove(_snapshot);
            m_liActiveAudioSnapshots.Add(_snapshot);
        }

        public void RemoveActiveAudioSnapshot(AudioMixerSnapshot _snapshot, float _fTransitionTime)
        {
            m_liActiveAudioSnapshots.Remove(_snapshot);
        }
    }
}
