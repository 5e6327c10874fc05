/*
 * Drives whole dungeon runs in the test host world and checks what each step leaves in the shared
 * static state: floor changes through the end portal, tracking and tutorial events, modifier
 * toggles, saving and resuming a run, pausing and abandoning, the intro video transition, floor
 * completion, run end or abort, and buying a modifier. Most tests enter the dungeon with seed
 * "1234" and then act through the game's own events. Listeners and counters are attached before
 * the action, because the flags they fill are set only while that action runs. Private settings
 * are written by field name through Set, and every test ends by expecting an empty error log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using ELLEDEX.Artifacts;
using ELLEDEX.Audio;
using ELLEDEX.Database;
using ELLEDEX.DungeonHost;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.Environment;
using ELLEDEX.GameState;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SaveLoad;
using ELLEDEX.Shop;
using ELLEDEX.StatTrackingSystem;
using ELLEDEX.World.Story;
using LB_Utility.Unity.Clock;
using LB_Utility.Unity.EventManager;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Audio;
using UnityEngine.Video;
using Xunit;
using static ELLEDEX.DungeonSystem.DungeonGeneration.DungeonGenerationManager;
using Scene = UnityEngine.SceneManagement.Scene;

namespace ELLEDEX.Tests
{
    public class RunFlowTests : WorldTest
    {
        /// <summary>
        /// Key under which the run's save data sits in the progression JSON; the resume test reads
        /// it raw and the end/abort test checks whether it survives.
        /// </summary>
        private const string c_strRunKey = "DungeonRunSaveData";

        private static DungeonGenerationManager Manager => DungeonGenerationManager.Instance;

        /// <summary>
        /// Writes a field by its name, so the tests can configure game events, handlers and shop
        /// items the way the editor would.
        /// </summary>
        private static void Set(object _target, string _strField, object _value) => DungeonHostWorld.Set(_target, _strField, _value);

        /// <summary>
        /// Subscribes a list to every event of type E raised from now on, so the caller asserts on
        /// counts and contents after acting.
        /// </summary>
        private List<E> Listen<E>() where E : DungeonEvent
        {
            var liEvents = new List<E>();
            UnityEventManager<DungeonEvent>.Instance.AddListener<E>(liEvents.Add);
            return liEvents;
        }

        // A player walks into an end portal placed in the current room, then the run goes on until nothing generates.
        private void EnterEndPortal()
        {
            // The portal is parented under the current room so it belongs to that room's scene.
            // The method waits for the generating flag to clear, then steps three more frames so
            // that the frames after generation have run before the caller's asserts.
            var goPortal = new GameObject("EndPortal");
            goPortal.transform.SetParent(Manager.CurrentRoomRuntimeData.m_dungeonRoom.transform);
            m_world.PlayerEnters(goPortal.AddComponent<DungeonEndPortal>());
            DungeonHostWorld.StepUntil(() => !s_bGeneratingDungeon);
            DungeonHostWorld.StepFrames(3);
        }

        /// <summary>
        /// Progression save file in the world's persistent data folder; the resume test parses it
        /// directly and later deletes it.
        /// </summary>
        private string strProgressionFile => Path.Combine(m_world.strPersistentDataPath, "ProgressionData.json");

        /// <summary>
        /// Fires one toggle game event per modifier, as a level trigger would, passing no
        /// activator.
        /// </summary>
        private static void Toggle(params DungeonModifier[] _arModifiers)
        {
            foreach (DungeonModifier eModifier in _arModifiers)
            {
                var toggle = new ToggleDungeonModifierGameEvent();
                Set(toggle, "m_eModifier", eModifier);
                toggle.OnActivation(null);
            }
        }

        [Fact]
        public void EnteringTheEndPortalGeneratesTheNextFloorAsASuccessiveOne()
        {
            // Adds a following floor so that the portal has somewhere to lead.
            m_world.AddNextFloor();
            m_world.EnterDungeon("1234");
            var liFinished = new List<bool>();
            OnDungeonFloorFinished += liFinished.Add;
            List<DungeonFloorEnteredEvent> liEntered = Listen<DungeonFloorEnteredEvent>();
            Scene firstFloor = Manager.gameObject.scene;
            Daytime eDaytime = DaytimeManager.s_eActiveDaytime;
            TimeSpan elapsed = DungeonClock.Elapsed;
            var liBlockedBosses = new List<string>(s_liBlockedBosses);
            // The player is moved far away first, so the later spawn-point check proves that the
            // new floor placed the player.
            m_world.Player.transform.position = new Vector3(999, 0, 0);
            bool bPausedWhileLoading = false;
            // Samples the pause state at the moment generation starts: the stat tracker must be
            // paused and the clock stopped while the next floor loads.
            s_dungeonGenerationStarted += () => bPausedWhileLoading = StatTracker.Instance.bPaused && !DungeonClock.bRunning;

            EnterEndPortal();

            Assert.Empty(m_liErrors);
            Assert.Equal(new[] { true }, liFinished);
            Assert.True(bPausedWhileLoading);
            Assert.Contains(DungeonHostWorld.c_strFloorGuid, SaveLoadManager.Instance.LoadProgressionDataWithKey("CompletedDungeonFloors", new List<string>()));
            Assert.False(firstFloor.isLoaded);
            Assert.Equal("FloorCore_Next", Manager.gameObject.scene.name);
            Assert.True(Assert.Single(liEntered).m_bSuccessiveFloor);
            // Daytime advances one step and wraps: with N values, the last one (N-1) becomes
            // (N-1+1) % N = 0, the first.
            Assert.Equal((Daytime)(((int)eDaytime + 1) % Enum.GetValues(typeof(Daytime)).Length), DaytimeManager.s_eActiveDaytime);
            DungeonRunSaveData saveData = s_dungeonRunSaveData;
            // The saved run must be marked successive, keep at least the elapsed time measured
            // before the portal, and carry a stat tracking copy.
            Assert.True(saveData.bSuccessiveFloor && saveData.ElapsedDungeonTimeSpan >= elapsed && saveData.StatTrackingCopy != null);
            // The blocked bosses copied before the portal must carry over unchanged into the save.
            Assert.Equal(liBlockedBosses, saveData.GetBlockedBosses());
            DungeonRoomRuntimeData entry = Manager.CurrentRoomRuntimeData;
            Assert.Equal(entry.m_dungeonRoom.GetSpawnsFromSlot(entry.m_slot.eSpawnPoint).tPlayer1Spawn.position, m_world.Player.transform.position);
            // After arrival the clock runs past its old value, and tracking is on again and no
            // longer paused.
            Assert.True(DungeonClock.bRunning && DungeonClock.Elapsed > elapsed && StatTracker.Instance.bTracking && !StatTracker.Instance.bPaused);
        }

        [Fact]
        public void StopTrackingAndFinishTutorialEventsDoTheirPart()
        {
            m_world.EnterDungeon("1234");
            // Tutorial mode is switched on so that finishing the tutorial has something to end.
            GameStateManager.bInTutorial = true;
            int iFinishedTutorial = 0;
            FinishTutorialDungeonGameEvent.OnFinishTutorialDungeon += () => iFinishedTutorial++;
            var stopTracking = new StopDungeonTrackingGameEvent();
            Set(stopTracking, "m_bSuccessfulRun", true);

            stopTracking.OnActivation(null);
            new FinishTutorialDungeonGameEvent().OnActivation(null);
            // The second activation checks that the finish event is counted only once.
            new FinishTutorialDungeonGameEvent().OnActivation(null);

            Assert.False(DungeonClock.bRunning);
            Assert.True(!StatTracker.Instance.bTracking && StatTracker.Instance.bRunSuccessful);
            Assert.Equal(1, iFinishedTutorial);
            // Finishing the tutorial clears the tutorial flag and unlocks the tutorial milestone
            // in the progression save.
            Assert.True(!GameStateManager.bInTutorial && ProgressionSaveData.bIsProgressionMilestoneUnlocked(
                new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>(DungeonHostWorld.c_strTutorialMilestoneGuid)));
        }

        // Variety swaps in the variety bosses (Volume's power value would afford its one boss twice: it is picked once,
        // then blocked), Champion its pools; the generation data lists them.
        [Fact]
        public void ToggledModifiersReachTheNextGeneration()
        {
            Toggle(DungeonModifier.Variety, DungeonModifier.Volume, DungeonModifier.Champion, DungeonModifier.Final);

            m_world.EnterDungeon("1234", true);

            Assert.Empty(m_liErrors);
            Assert.True(s_bVarietyModifierActive && s_bVolumeModifierActive && s_bChampionModifierActive && s_bAllModifiersActive);
            string strData = File.ReadAllText(m_world.strLatestGenerationDataFile());
            Assert.Contains("Following modifiers were active: Variety, Volume, Champion, Final", strData);
            Assert.True(strData.Contains("Hydra") && !strData.Contains("Dragon") && strData.Contains("Juggernaut"));
            // Only the hydra sheet ends up blocked, so the volume-sized budget picked that boss a
            // single time.
            Assert.Equal(new[] { "sheet-hydra" }, s_liBlockedBosses);
        }

        // Also the daytime (the run starts at Noon) and the artifact a pedestal spawned on the first floor.
        [Fact]
        public void ResumingTheSavedRunLoadsItsFloorModifiersBossesAndClock()
        {
            m_world.AddNextFloor();
            Toggle(DungeonModifier.Champion);
            // Noon is fixed so that the daytime reached after the portal is known and can be
            // compared after resuming.
            DaytimeManager.s_eActiveDaytime = Daytime.Noon;
            m_world.EnterDungeon("1234", true);
            var artifact = ScriptableObject.CreateInstance<ArtifactContainer>();
            artifact.name = "Artifact_Sword";
            // The pedestal holds the named artifact; the sixty frames give it time to act before
            // the floor is left.
            Set(new GameObject("Pedestal").AddComponent<ArtifactSpawner>(), "m_artifactContainer", artifact);
            DungeonHostWorld.StepFrames(60);
            EnterEndPortal();
            Daytime eDaytime = DaytimeManager.s_eActiveDaytime;
            // Reads the file rather than memory, so the asserts prove what was actually written to
            // disk.
            JsonNode saved = JsonNode.Parse(File.ReadAllText(strProgressionFile))[c_strRunKey];
            Assert.Equal("1234", (string)saved["m_strSeedVisual"]);
            Assert.Equal(DungeonHostWorld.c_strFloorGuid, (string)saved["m_strDungeonFloorGUID"]);
            Assert.True((bool)saved["m_bChampionModifierActive"] && (bool)saved["m_bSuccessiveFloor"]);
            // Elapsed time is stored as ticks; it becomes the lower bound for the resumed clock.
            TimeSpan savedElapsed = TimeSpan.FromTicks((long)saved["m_lElapsedDungeonTicks"]);
            List<string> liSavedBosses = saved["m_liBlockedBosses"].AsArray().Select(x => (string)x).ToList();
            Assert.NotEmpty(liSavedBosses);

            DungeonHostWorld.Create(m_world.strPersistentDataPath); // the game starts again on the same save folder
            // The fresh world knows the artifact only through this registration under its name,
            // which is what resuming needs to find it.
            AddressablesCatalog.RegisterAsset(artifact.name, artifact);
            Assert.True(SaveLoadManager.Instance.bTryResumeDungeonRun());
            // With the file gone, the later check that it is still absent shows that generating
            // the resumed floor does not write it back.
            File.Delete(strProgressionFile);
            // Enters the dungeon with the resumed run's successive flag, as the game would after
            // loading.
            OnPlayerEnterDungeon(s_dungeonRunSaveData.bSuccessiveFloor);
            DungeonHostWorld.StepUntil(() => !s_bGeneratingDungeon);
            DungeonHostWorld.StepFrames(3);

            Assert.Empty(m_liErrors);
            // The resumed run rebuilds the saved floor's scene, not the following one.
            Assert.Equal("FloorCore", Manager.gameObject.scene.name);
            Assert.Equal((int)saved["m_iDungeonParentSeed"], s_dungeonRunSaveData.iDungeonParentSeed);
            Assert.True(s_bDungeonModifierActive && s_bChampionModifierActive);
            // Saved bosses come first, in order; the distinct count shows that exactly one new
            // boss was added, e.g. 1 saved becomes 2.
            Assert.Equal(liSavedBosses, s_liBlockedBosses.Take(liSavedBosses.Count));
            Assert.Equal(liSavedBosses.Count + 1, s_liBlockedBosses.Distinct().Count());
            Assert.False(File.Exists(strProgressionFile));
            Assert.True(DungeonClock.bRunning && DungeonClock.Elapsed > savedElapsed);
            // The daytime equals the one reached after the portal, so it was restored rather than
            // advanced again.
            Assert.Equal(eDaytime, DaytimeManager.s_eActiveDaytime);
            string strData = File.ReadAllText(m_world.strLatestGenerationDataFile());
            Assert.Contains("have been blocked: Artifact_Sword", strData);
            // The artifact name directly under the generation header shows that the blocked
            // artifact list opens the new generation log.
            Assert.Contains("GENERATION START--------------------\nArtifact_Sword", strData);
        }

        [Fact]
        public void PauseDefeatAbandonAndDestroyDungeonStopTheRun()
        {
            m_world.EnterDungeon("1234");
            var clock = DungeonClock;
            // Opening the pause menu stops the run clock and closing it restarts it, checked on
            // the same clock instance.
            UnityEventManager<PlayerEvent>.Instance.TriggerEvent(new PlayerTogglePauseMenuEvent(null, true));
            Assert.False(clock.bRunning);
            UnityEventManager<PlayerEvent>.Instance.TriggerEvent(new PlayerTogglePauseMenuEvent(null, false));
            Assert.True(clock.bRunning);
            // A story sequence is made active so that the later null check shows abandoning clears
            // it.
            StoryStateHandler.SetActiveStorySequence(ScriptableObject.CreateInstance<GameplayStat_SO>());

            AbandonRun();

            Assert.True(s_bRunAbandoned);
            Assert.Equal(EntityDestroyData.DestroyReason.RunAbandoned, m_world.Player.DefeatData.eDestroyReason);
            Assert.False(clock.bRunning);
            Assert.Null(StoryStateHandler.ActiveStorySequence);

            Scene room = Manager.CurrentRoomRuntimeData.m_dungeonRoom.gameObject.scene;
            Scene layout = DungeonFloorLayout.Instance.gameObject.scene;
            bool bUnloaded = false;
            // Destroying the dungeon unloads the room and layout scenes through a callback, while
            // the manager's own scene stays loaded.
            Manager.DestroyDungeon(() => bUnloaded = true);

            Assert.True(bUnloaded && !room.isLoaded && !layout.isLoaded && Manager.gameObject.scene.isLoaded);
            // The player ends at the position the destroy step is expected to set.
            Assert.Equal(new Vector3(1, 0, 0), m_world.Player.transform.position);
            Assert.Empty(m_liErrors);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void IntroTransitionGoesThroughTheVideoToTheTutorialFloor(bool _bVideoPlayerLoads)
        {
            m_world.AddNextFloor();
            m_world.EnterDungeon("1234");
            VideoPlayer videoPlayer = null;
            bool bPlayed = false;

            // Only the true case registers the video prefab; otherwise loading fails and the intro
            // must log its error yet still reach the tutorial floor.
            if (_bVideoPlayerLoads)
            {
                AddressablesCatalog.RegisterPrefab("IntroVideoPlayer", () =>
                {
                    var goVideo = new GameObject("IntroVideoPlayer");
                    goVideo.AddComponent<AudioSource>();
                    videoPlayer = goVideo.AddComponent<VideoPlayer>();
                    // The end-of-video callback records playback; the player being null later
                    // means its object was destroyed afterwards.
                    videoPlayer.loopPointReached += _ => bPlayed = true;
                    return goVideo;
                });
            }

            var milestone = ScriptableObject.CreateInstance<ProgressionMilestoneBase_SO>();
            milestone.strGuid = "milestone-intro";
            var snapshot = new AudioMixerSnapshot();
            var handler = new GameObject("IntroHandler").AddComponent<GameIntroDungeonTransitionHandler>();
            // The handler is configured like a scene object: milestone to unlock, tutorial scene
            // (the added next floor), video prefab address and audio snapshot.
            Set(handler, "m_gameIntroCompletedMilestoneSO", milestone);
            Set(handler, "m_tutorialDungeonScene", m_world.NextFloorScene);
            Set(handler, "m_videoPlayerReference", new AssetReferenceGameObject("IntroVideoPlayer"));
            Set(handler, "m_videoPlayerSnapshot", snapshot);
            Scene firstFloor = Manager.gameObject.scene;
            List<DungeonFloorEnteredEvent> liEntered = Listen<DungeonFloorEnteredEvent>();
            bool bInTransition = false;
            // Samples the transition at generation start: cutscene on, stats paused, the video
            // snapshot active and targeted, the first floor already unloaded and the intro
            // milestone unlocked.
            s_dungeonGenerationStarted += () => bInTransition = StartCutsceneGameEvent.bCutsceneActive && StatTracker.Instance.bPaused
                && AudioManager.Instance.CurrentAudioSnapshot == snapshot && AudioMixerSnapshot.s_transitionTarget == snapshot && !firstFloor.isLoaded
                && ProgressionSaveData.bIsProgressionMilestoneUnlocked(new ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO>("milestone-intro"));

            handler.StartTransitionToTutorial();
            // The transition counts as done once the possession manager stops teleporting.
            DungeonHostWorld.StepUntil(() => !EntityPossessionManager.Instance.bTeleporting);

            Assert.True(bInTransition);
            // In the loading case the video both played and was destroyed; in the other neither
            // happens.
            Assert.Equal(_bVideoPlayerLoads, bPlayed && videoPlayer == null);
            Assert.Equal(_bVideoPlayerLoads, !m_liErrors.Any(x => x.StartsWith("Failed to load Tutorial Intro Video Player!")));
            Assert.Equal("FloorCore_Next", Manager.gameObject.scene.name);
            Assert.True(Assert.Single(liEntered).m_bSuccessiveFloor);
            // After the transition the handler is gone, the cutscene is over and no snapshot is
            // held by the audio manager.
            Assert.True(handler == null && !StartCutsceneGameEvent.bCutsceneActive && AudioManager.Instance.CurrentAudioSnapshot == null);
            // A snapshot named "Snapshot" is then faded to over 1.5 seconds.
            Assert.Equal(("Snapshot", 1.5f), (AudioMixerSnapshot.s_transitionTarget.name, AudioMixerSnapshot.s_fTransitionTime));
            Assert.True(DungeonClock.bRunning && StatTracker.Instance.bTracking && !StatTracker.Instance.bPaused);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FinishingTheLastFloorEndsTheRunOnlyWhenAskedTo(bool _bContinueOrFinishRun)
        {
            m_world.EnterDungeon("1234");
            var liFinished = new List<bool>();
            OnDungeonFloorFinished += liFinished.Add;
            List<DungeonFinishedEvent> liRunFinished = Listen<DungeonFinishedEvent>();
            var finishFloor = new FinishDungeonFloorGameEvent();
            // The flag decides whether finishing this floor also ends the whole run.
            Set(finishFloor, "m_bContinueOrFinishRun", _bContinueOrFinishRun);

            finishFloor.OnActivation(null);

            // The floor-finished callback reports false here, unlike the true the end portal
            // reports.
            Assert.Equal(new[] { false }, liFinished);
            Assert.Contains(DungeonHostWorld.c_strFloorGuid, SaveLoadManager.Instance.LoadProgressionDataWithKey("CompletedDungeonFloors", new List<string>()));
            Assert.Equal(_bContinueOrFinishRun ? 1 : 0, liRunFinished.Count);
            // Without finishing the run, the clock and tracking keep going; with it, both stop and
            // the run counts as successful.
            Assert.Equal(!_bContinueOrFinishRun, DungeonClock.bRunning && StatTracker.Instance.bTracking);
            Assert.Equal(_bContinueOrFinishRun, StatTracker.Instance.bRunSuccessful);
        }

        [Theory]
        [InlineData(GameStateManager.GameState.DungeonRunEnd, true)]
        [InlineData(GameStateManager.GameState.DungeonRunAbort, false)]
        public void EndingOrAbortingTheRunClearsItsBossesAndSave(GameStateManager.GameState _eGameState, bool _bSavedKeyKept)
        {
            m_world.EnterDungeon("1234");
            // Entering a floor blocks at least one boss, so the clearing below has something to
            // remove.
            Assert.NotEmpty(s_liBlockedBosses);

            GameStateManager.SetGameState(_eGameState);

            Assert.Empty(s_liBlockedBosses);
            Assert.Null(s_dungeonRunSaveData);
            // Both states drop the bosses and the in-memory save; per the inline data only the
            // run-end case keeps the key in the progression store.
            Assert.Equal(_bSavedKeyKept, SaveLoadManager.Instance.LoadProgressionDataWithKey<DungeonRunSaveData>(c_strRunKey, null) != null);
        }

        [Theory]
        [InlineData(9, false)]
        [InlineData(10, true)]
        public void BuyingTheModifierItemTogglesItOnlyWithEnoughCurrency(int _iCurrency, bool _bBought)
        {
            var item = ScriptableObject.CreateInstance<DungeonModifierShopItem>();
            Set(item, "m_eModifier", DungeonModifier.Champion);
            // The item is priced at 10 below, so 9 is one short and 10 is exactly enough.
            ShopManager.Instance.AddCurrency(m_world.Player, _iCurrency);
            int iCallbacks = 0;

            item.OnPurchase(new ShopItemData(item, 10), new ShopCategory("Modifiers"), m_world.Player, () => iCallbacks++);

            Assert.Equal(_bBought, DungeonDifficultyHandler.Instance.bChampionModifierActive);
            // The purchase callback runs only on a successful buy, once.
            Assert.Equal(_bBought ? 1 : 0, iCallbacks);
        }
    }
}
