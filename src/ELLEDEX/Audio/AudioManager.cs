/*
 * Keeps a stack of active audio mixer snapshots in which the most recently added one is current
 * and is the one the mixer is switched to. Removing the current snapshot sends the mixer to the
 * next one down, or to the default snapshot once the stack is empty.
 */
using System.Collections.Generic;
using LB_Utility.Singletons;
using UnityEngine;
using UnityEngine.Audio;

namespace ELLEDEX.Audio
{
    public class AudioManager : MonoBehaviourSingleton<AudioManager>
    {
        // The mixer goes back to this snapshot once no other one is active.
        [SerializeField] private AudioMixerSnapshot m_defaultAudioSnapshot;

        private readonly List<AudioMixerSnapshot> m_liActiveAudioSnapshots = new List<AudioMixerSnapshot>();

        public AudioMixerSnapshot CurrentAudioSnapshot => m_liActiveAudioSnapshots.Count > 0 ? m_liActiveAudioSnapshots[^1] : null;

        public void AddActiveAudioSnapshot(AudioMixerSnapshot _snapshot, float _fTransitionTime)
        {
            if (_snapshot == null)
            {
                return;
            }

            // Removing the snapshot before adding it moves an already active snapshot to the top
            // instead of listing it twice.
            m_liActiveAudioSnapshots.Remove(_snapshot);
            m_liActiveAudioSnapshots.Add(_snapshot);
            _snapshot.TransitionTo(_fTransitionTime);
        }

        public void RemoveActiveAudioSnapshot(AudioMixerSnapshot _snapshot, float _fTransitionTime)
        {
            bool bWasCurrent = _snapshot != null && _snapshot == CurrentAudioSnapshot;
            m_liActiveAudioSnapshots.Remove(_snapshot);

            AudioMixerSnapshot nextSnapshot = CurrentAudioSnapshot != null ? CurrentAudioSnapshot : m_defaultAudioSnapshot;

            // The mixer only changes when the top snapshot went away: with [A, B], removing A
            // leaves B current and nothing happens, while removing B transitions to A.
            if (bWasCurrent && nextSnapshot != null)
            {
                nextSnapshot.TransitionTo(_fTransitionTime);
            }
        }
    }
}
