/*
 * Moves the game from the intro into the tutorial dungeon through a chain of callbacks:
 * StartTransitionToTutorial, then UnloadDungeon, then LoadIntroVideoPlayer, then
 * OnVideoPlayerFinished, then LoadTutorialDungeonFloor, and finally FinishTransition. The handler
 * keeps itself alive across scene unloads, starts a cutscene and an audio snapshot, and asks the
 * dungeon manager to leave the current floor. It then plays an addressable intro video and loads
 * the tutorial scene. The m_bInTransition flag is shared with the completion check handed to the
 * dungeon manager. FinishTransition clears that flag and the object destroys itself.
 */
using ELLEDEX.Audio;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.LoadingScreenSystem;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SceneManagement;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using LB_Utility.Singletons;
using UnityEngine.Video;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class GameIntroDungeonTransitionHandler : MonoBehaviour
    {
        [SerializeField]
        private TransitionType m_eLoadingScreenTransition;
        [SerializeField]
        private bool m_bBlackScreenTransition = true;
        [SerializeField]
        private ProgressionMilestoneBase_SO m_gameIntroCompletedMilestoneSO;
        [SerializeField]
        private AssetReferenceSceneAsset m_tutorialDungeonScene;
        [SerializeField]
        private AssetReferenceGameObject m_videoPlayerReference;
        [SerializeField]
        private AudioMixerSnapshot m_videoPlayerSnapshot;
        [SerializeField]
        private float m_fSnapshotTransitionTime = 1.5f;

        /// <summary>
        /// Stays true from StartTransitionToTutorial until FinishTransition. While it is true, the
        /// lambda passed to EnterNextDungeonFloor returns false for the whole video and tutorial
        /// load, not just during generation.
        /// </summary>
        private bool m_bInTransition = false;

        public void StartTransitionToTutorial()
        {
            // Required because UnloadDungeon unloads all scenes. Without it, this component and
            // its pending callbacks would be destroyed before the video or the tutorial load could
            // run.
            DontDestroyOnLoad(gameObject);
            m_bInTransition = true;

            LB_Utility.Unity.DebugHelper.Log("Game Intro start transition to Tutorial.");
            StartCutsceneGameEvent.StartCutscene();

            AudioManager.Instance.AddActiveAudioSnapshot(m_videoPlayerSnapshot, m_fSnapshotTransitionTime);

            DungeonGenerationManager.PauseDungeonTracking();

            // UnloadDungeon is handed over as a callback. The last lambda returns true only when
            // this handler has finished and no dungeon is being generated.
            DungeonGenerationManager.Instance.EnterNextDungeonFloor(
                m_eLoadingScreenTransition,
                m_bBlackScreenTransition,
                UnloadDungeon,
                () => { return !m_bInTransition && DungeonGenerationManager.s_bGeneratingDungeon == false; });
        }

        private void UnloadDungeon()
        {
            UnitySceneManager.Instance.UnloadAllScenes(true, LoadIntroVideoPlayer);
        }

        private void LoadIntroVideoPlayer()
        {
            // The milestone is unlocked before the video loads, so it is recorded even when the
            // video fails to instantiate.
            ProgressionSaveData.bUnlockProgressionMilestone(m_gameIntroCompletedMilestoneSO);

            AsyncOperationHandle<GameObject> loadHandle =
                Addressables.InstantiateAsync(m_videoPlayerReference);

            loadHandle.Completed += (_handle) =>
            {
                // A failed instantiation skips the video and goes straight to the finish path with
                // a null player, so the tutorial still loads.
                if (_handle.Status != AsyncOperationStatus.Succeeded)
                {
                    Debug.LogError("Failed to load Tutorial Intro Video Player!");
                    OnVideoPlayerFinished(null);
                    return;
                }

                GameObject goVideoPlayer = _handle.Result;

                VideoPlayer player = goVideoPlayer.GetComponent<VideoPlayer>();
                // Routes the video's single audio track into the prefab's AudioSource, so the
                // sound plays through it.
                player.controlledAudioTrackCount = 1;
                player.targetCamera = Camera.main;

                AudioSource audioSource = goVideoPlayer.GetComponent<AudioSource>();
                player.audioOutputMode = VideoAudioOutputMode.AudioSource;
                player.EnableAudioTrack(0, true);
                player.SetTargetAudioSource(0, audioSource);

                // Playback, the end-of-video subscription and the fade-out all wait until Prepare
                // completes, so the loading screen stays up while the video buffers.
                player.prepareCompleted += (_player) =>
                {
                    _player.loopPointReached += OnVideoPlayerFinished;

                    _player.Play();

                    LoadingScreen.RequestFadeOut(TransitionType.FIFTY);
                };

                player.Prepare();
            };

            // Local function shared by the failure path and loopPointReached. It releases the
            // instantiated video object through its handle, fades the loading screen back in, and
            // starts the tutorial scene load.
            void OnVideoPlayerFinished(VideoPlayer _player)
            {
                Addressables.ReleaseInstance(loadHandle);
                LoadingScreen.RequestFadeIn(TransitionType.FIFTY, m_bBlackScreenTransition, 0.0f);

                LoadTutorialDungeonFloor();
            }
        }

        private void LoadTutorialDungeonFloor()
        {
            UnitySceneManager.LoadScene(m_tutorialDungeonScene, FinishTransition);
        }

        /// <summary>
        /// Undoes the setup from StartTransitionToTutorial, removing the snapshot with the same
        /// transition time, clearing the flag and stopping the cutscene, and then destroys the
        /// persisted object.
        /// </summary>
        private void FinishTransition()
        {
            AudioManager.Instance.RemoveActiveAudioSnapshot(m_videoPlayerSnapshot, m_fSnapshotTransitionTime);

            m_bInTransition = false;

            StopCutsceneGameEvent.StopCutscene();
            LB_Utility.Unity.DebugHelper.Log("Game Intro finished transition to Tutorial.");

            Destroy(gameObject);
        }
    }
}
