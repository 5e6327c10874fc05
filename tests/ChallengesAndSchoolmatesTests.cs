/*
 * Tests for challenge selection and lost schoolmates, run against a hosted world that enters the
 * dungeon with a seed string. The challenge tests first save the floor as completed, because
 * challenges are registered only for completed floors. They then read the chosen tasks from
 * DungeonGenerationManager and the registrations from ChallengeManager, and listen to the static
 * DungeonChallengeSelector events. The schoolmate tests unlock faction milestones before entering.
 * They then check the spawner, the exit room's undiscovered markers, the rescue events, the
 * spawned drops and a save and reload of the progression. Private fields are read and written
 * through the host's reflection helpers Get and Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ELLEDEX.Challenges;
using ELLEDEX.DataConditions;
using ELLEDEX.DropFramework;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Entities;
using ELLEDEX.Entities.DataConditions;
using ELLEDEX.Entities.PossessionSystem;
using ELLEDEX.EntityAbilities;
using ELLEDEX.GameConstants;
using ELLEDEX.GameState;
using ELLEDEX.GenericGameEvents;
using ELLEDEX.LineOfSight;
using ELLEDEX.LostSchoolmates;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SaveLoad;
using ELLEDEX.TaskSystem;
using ELLEDEX.World;
using LB_Utility.Extensions;
using LB_Utility.Unity.EventManager;
using LB_Utility.Unity.ScriptableObjectVariables;
using UnityEngine;
using Xunit;
using static ELLEDEX.DungeonHost.DungeonHostWorld;
using MilestoneReference = ELLEDEX.Database.ScriptableObjectDatabaseEntryReference<ELLEDEX.PlayerProgression.ProgressionMilestoneBase_SO>;
using Object = UnityEngine.Object;

namespace ELLEDEX.Tests
{
    public class ChallengesAndSchoolmatesTests : WorldTest
    {
        /// <summary>
        /// Read from the singleton on each access, so after a new world is created it points to
        /// that world's manager.
        /// </summary>
        private static DungeonGenerationManager Manager => DungeonGenerationManager.Instance;

        [Fact]
        public void ChallengesAreChosenRegisteredReplacedAndClearedWhenTheRunEnds()
        {
            // The listeners are added before the floor is entered, so the registrations made while
            // entering are recorded too.
            var liRegistered = new List<(TaskBase_SO, DropTable)>();
            var liRemoved = new List<TaskBase_SO>();
            int iCleared = 0;
            DungeonChallengeSelector.ChallengeRegistered += (_task, _dropTable) => liRegistered.Add((_task, _dropTable));
            DungeonChallengeSelector.ChallengeRemoved += liRemoved.Add;
            DungeonChallengeSelector.ChallengesCleared += () => iCleared++;
            EnterCompletedFloor();

            ChallengeManager challenges = ChallengeManager.Instance;
            DungeonFloorData floor = m_world.FloorData;
            TaskBase_SO combat = Manager.GetCurrentCombatChallengeInstance();
            TaskBase_SO exploration = Manager.GetCurrentExplorationChallengeInstance();
            // The "(Clone)" suffix shows that the manager holds instances of the pool tasks, not
            // the pool assets themselves.
            Assert.Equal(("Task_Untouchable(Clone)", "Task_FindTheSecret(Clone)"), (combat.name, exploration.name));
            Assert.True(combat.bStarted && exploration.bStarted);
            // Combat is registered before exploration, and each task is paired with the drop table
            // of its own floor entry.
            Assert.Equal(new[] { (combat, floor.CombatChallenges.DropTable), (exploration, floor.ExplorationChallenges.DropTable) }, liRegistered);
            // The registered-task dictionary lists its entries in the same order as the
            // registration events.
            Assert.Equal(liRegistered, challenges.dictRegisteredTasks.Select(x => (x.Key, x.Value)));
            // A single bonus drop table is added, and it is the floor's bonus challenge reward.
            Assert.Equal(new[] { floor.BonusChallengeReward }, challenges.liBonusDropTables);

            // Cleared so that only the registrations made by the two replacements are compared
            // below.
            liRegistered.Clear();
            // Setting a challenge first removes the current instance: the combat and then the
            // exploration instance show up in the removal list.
            Manager.SetCombatChallenge(floor.CombatChallenges.ChallengePool.liFloorChallenges[0].Task);
            Manager.SetExplorationChallenge(floor.ExplorationChallenges.ChallengePool.liFloorChallenges[0].Task);
            Assert.Equal(new[] { combat, exploration }, liRemoved);
            // Entry 0 of the combat pool is SlayTheElites and entry 0 of the exploration pool is
            // OpenAllChests, each registered as a fresh instance with its entry's drop table.
            Assert.Equal(new[] { ("Task_SlayTheElites(Clone)", floor.CombatChallenges.DropTable), ("Task_OpenAllChests(Clone)", floor.ExplorationChallenges.DropTable) },
                liRegistered.Select(x => (x.Item1.name, x.Item2)));
            Assert.Equal(liRegistered, challenges.dictRegisteredTasks.Select(x => (x.Key, x.Value)));

            // Completing a registered task raises the manager's count of challenges completed
            // during the run.
            Manager.GetCurrentCombatChallengeInstance().CompleteTask();
            Assert.Equal(1, challenges.iCompletedChallengesDuringRun);
            int iClearedBefore = iCleared;
            // Entering the run-end state raises ChallengesCleared exactly once, empties the
            // registrations and resets the completion count.
            GameStateManager.SetGameState(GameStateManager.GameState.DungeonRunEnd);

            Assert.Equal(iClearedBefore + 1, iCleared);
            Assert.Empty(challenges.dictRegisteredTasks);
            Assert.Equal(0, challenges.iCompletedChallengesDuringRun);
            Assert.Empty(m_liErrors);
        }

        // Without conditions seed 1234 picks entry 1 (Untouchable) of the combat pool: the cases lock it.
        [Theory]
        [InlineData("entity", "Task_SlayTheElites(Clone)")]
        [InlineData("progression", "Task_SlayTheElites(Clone)")]
        [InlineData("disabled", null)]
        [InlineData("emptyPool", null)]
        [InlineData("forcedStatic", "Task_Forced(Clone)")]
        [InlineData("forcedTask", "Task_Forced(Clone)")]
        [InlineData("bonusDisabled", "Task_Untouchable(Clone)")]
        public void TheCombatChallengeFollowsTheEntryRules(string _strCase, string _strExpected)
        {
            // Every case changes the combat entry or its pool before the floor is entered; the
            // exploration challenge must still be chosen in every case.
            DungeonFloorChallengeEntry entry = m_world.FloorData.CombatChallenges;
            List<ChallengePoolEntryBase> liEntries = entry.ChallengePool.liFloorChallenges;
            TaskBase_SO forced = New<TaskBase_SO>("Task_Forced");
            // This milestone is the one the "progression" case accepts; "milestone-locked" is
            // never unlocked.
            Unlock("milestone-unlocked");

            switch (_strCase)
            {
                // Entry 1 gets the Enemy-affiliation condition and entry 0 the Player one, and the
                // expected result shows that selection falls to entry 0.
                case "entity":
                    EntityCondition(liEntries[1], EntityDataEnums.Affiliation.Enemy);
                    EntityCondition(liEntries[0], EntityDataEnums.Affiliation.Player);
                    break;
                // Entry 1 needs the locked milestone and entry 0 the unlocked one, so only entry 0
                // stays eligible.
                case "progression":
                    ProgressionCondition(liEntries[1], "milestone-locked");
                    ProgressionCondition(liEntries[0], "milestone-unlocked");
                    break;
                // A disabled entry gives no combat challenge at all.
                case "disabled":
                    Set(entry, "m_bDisableChallenge", true);
                    break;
                // With no pool entries, nothing is chosen.
                case "emptyPool":
                    liEntries.Clear();
                    break;
                // The static forced task replaces the pool's pick.
                case "forcedStatic":
                    DungeonChallengeSelector.s_forcedCombatChallenge = forced;
                    break;
                // The pool's own forced flag and task have the same effect as the static.
                case "forcedTask":
                    Set(entry.ChallengePool, "m_bForceChallenge", true);
                    Set(entry.ChallengePool, "m_forcedTask", forced);
                    break;
                default:
                    // Only the bonus reward is turned off: the combat pick stays Untouchable, and
                    // the bonus drop table list is empty.
                    Set(m_world.FloorData, "m_bDisableBonusChallengeRewards", true);
                    break;
            }

            EnterCompletedFloor();

            Assert.Equal(_strExpected, Manager.GetCurrentCombatChallengeInstance()?.name);
            Assert.NotNull(Manager.GetCurrentExplorationChallengeInstance());
            Assert.Equal(_strCase == "bonusDisabled" ? 0 : 1, ChallengeManager.Instance.liBonusDropTables.Count);
            Assert.Empty(m_liErrors);
        }

        [Fact]
        public void ASelectorWithoutSeedLogsAndChoosesNothing()
        {
            // A null seed makes the selector log a single error and choose nothing.
            var selector = new DungeonChallengeSelector(m_world.FloorData, null);
            selector.StartChallengeSelection();
            // Disposing after the failed start must not register anything or log a second error.
            selector.ClearChallengesAndDispose();

            Assert.Contains("Either the Floordata, or the SeedData was null. Could not select any challenges!!", m_liErrors.Single());
            Assert.True(selector.SelectedCombatChallenge == null && selector.SelectedExplorationChallenge == null && ChallengeManager.Instance.dictRegisteredTasks.Count == 0);
        }

        [Fact]
        public void AnUnrescuedSchoolmateIsPickedSpawnedAndRescued()
        {
            // Factions 0 to 2 are unlocked, so the schoolmates of those factions are candidates.
            UnlockFactions(0, 1, 2);
            // Replaces the floor's schoolmate drop table with a known two-entry table, so the
            // drops can be compared by name.
            Set(m_world.FloorData, "m_lostSchoolmatesDropTable", new DropTable(2, new DropTableEntry("Potion", 1), new DropTableEntry("Gem", 1)));
            // The floor is not saved as completed here, so no challenges are registered.
            m_world.EnterDungeon("1234");

            RandomSeedData seed = Manager.LostSchoolmateSeedData;
            List<string> liGuids = m_world.liSchoolmates.Select(x => x.strGuid).ToList();
            // A new RandomSeedData built from the same seed and visual restarts the random
            // sequence. Replaying the pick over the same guid list therefore gives the index that
            // generation chose.
            var random = new RandomSeedData(seed.iSeed, seed.strSeedVisual).RandomInstance;
            // The same random instance is used again below to roll the expected drops, so its
            // position after this pick matters.
            liGuids.GetRandomElementWithSystemSeed(-1, out int iIndex, random);

            LostSchoolmateDungeonSpawner spawner = Object.FindObjectOfType<LostSchoolmateDungeonSpawner>();
            LostSchoolmate schoolmate = spawner.GetComponent<LostSchoolmate>();
            Assert.Equal(liGuids[iIndex], schoolmate.SchoolmateSO.strGuid);
            Assert.Same(seed, schoolmate.SeedData);
            // The argument false gives the ordinary, not the final, schoolmate drop table.
            Assert.Same(m_world.FloorData.GetLostSchoolmateDropTable(false), schoolmate.DropTable);
            // The exit room counts one undiscovered LostSchoolmate marker until the rescue.
            Assert.Equal(1, ExitRoomContent.m_dictUndiscoveredContent[MapMarkerType.LostSchoolmate]);
            Assert.Contains(spawner, LineOfSightManager.Instance.liLineOfSightObjects);
            Assert.Empty(ChallengeManager.Instance.dictRegisteredTasks); // the floor is not in "CompletedDungeonFloors"

            int iRescueEvents = 0;
            int iRescuedEvents = 0;
            ((UnityEngine.Events.UnityEvent)Get(spawner, "m_onRescueEvents")).AddListener(() => iRescueEvents++);
            UnityEventManager<DungeonEvent>.Instance.AddListener<LostSchoolmateRescuedEvent>(_event => iRescuedEvents++);
            m_world.PlayerEnters(schoolmate);
            // A second entry by the player must not rescue again: each counter stays at 1.
            m_world.PlayerEnters(schoolmate);

            Assert.True(ProgressionSaveData.bIsProgressionMilestoneUnlocked(new MilestoneReference("milestone-schoolmate-rescued")));
            Assert.Equal((1, 1), (iRescueEvents, iRescuedEvents));
            // After the rescue, the marker entry is removed from the exit room's dictionary
            // altogether.
            Assert.Empty(ExitRoomContent.m_dictUndiscoveredContent);
            // Each rolled drop appears as a root object named "Drop_" plus the drop's name, at the
            // schoolmate's position, in roll order.
            Assert.Equal(schoolmate.DropTable.RollDrops(random).Select(x => ("Drop_" + x, schoolmate.transform.position)),
                schoolmate.gameObject.scene.GetRootGameObjects().Where(x => x.name.StartsWith("Drop_")).Select(x => (x.name, x.transform.position)));

            // The rescue and its milestone are saved with the progression and loaded when the game starts again.
            ProgressionSaveData.SetRuneTraySeed("RUNES");
            // Create reloads the whole world from the same persistent path, so the asserts that
            // follow read what was written to storage.
            SaveLoadManager.Instance.SaveProgressionToStorage(null, false);
            Create(m_world.strPersistentDataPath);
            // The rescued set holds just the one rescued guid, and the rune tray seed and the
            // milestone survive the reload too.
            Assert.True(ProgressionSaveData.s_hashRescuedSchoolmates.SetEquals(new[] { liGuids[iIndex] }) && ProgressionSaveData.GetRuneTraySeed() == "RUNES"
                && ProgressionSaveData.bIsProgressionMilestoneUnlocked(new MilestoneReference("milestone-schoolmate-rescued")));
            Assert.Empty(m_liErrors);

            // A damaged file is kept beside the one that the next save (entering the dungeon) writes.
            string strFile = Path.Combine(m_world.strPersistentDataPath, "ProgressionData.json");
            // Truncated JSON that cannot be parsed as progression data.
            File.WriteAllText(strFile, "{ \"Rescued");
            // Loading this file and then entering the dungeon writes a new save, and the
            // unreadable text is kept unchanged in a ".damaged" file beside it.
            Create(m_world.strPersistentDataPath).EnterDungeon("1234");
            Assert.Equal("{ \"Rescued", File.ReadAllText(strFile + ".damaged"));
        }

        // Factions 1-3 hold Ada, Bo and Cyd; with seed 1234 the pick among Ada and Bo is Bo, so rescuing Bo is seen.
        [Theory]
        [InlineData(new int[0], "", "")]
        [InlineData(new[] { 0, 1 }, "schoolmate-bo", "schoolmate-ada")]
        public void OnlyUnrescuedSchoolmatesOfUnlockedFactionsArePicked(int[] _arFactions, string _strRescued, string _strExpected)
        {
            // With no factions unlocked nothing is picked, and the empty string the case adds to
            // the rescued set matches no guid.
            UnlockFactions(_arFactions);
            ProgressionSaveData.s_hashRescuedSchoolmates.Add(_strRescued);
            m_world.EnterDungeon("1234");

            Assert.Equal(_strExpected, Manager.RuntimeCollection.strLostSchoolmateGUID);
            // The final-schoolmate flag is set exactly when no schoolmate guid was picked.
            Assert.Equal(_strExpected == "", FinalSchoolmateActive.RuntimeValue);
            Assert.Empty(m_liErrors);
        }

        // The harmless mistake: a floor without schoolmates holds a spawner (with a prompt event; no line-of-sight manager yet).
        [Fact]
        public void ASpawnerWithoutASchoolmateShowsTheFinalPromptAndWaitsForLineOfSight()
        {
            // The floor has no schoolmates, but the exit scene registered below still contains a
            // spawner.
            Set(m_world.FloorData, "m_bHasNoSchoolmates", true);
            AddressablesCatalog.RegisterScene("Room_Exit_StaticEncounter", "Room_Exit_StaticEncounter", () =>
            {
                var goSchoolmate = new GameObject("LostSchoolmate");
                LostSchoolmateDungeonSpawner spawner = goSchoolmate.AddComponent<LostSchoolmateDungeonSpawner>();
                Set(spawner, "m_lostSchoolmate", goSchoolmate.AddComponent<LostSchoolmate>());
                // A cutscene event is used as the prompt event, so its static flag shows whether
                // the prompt ran.
                Set(spawner, "m_updateFinalSchoolmateInteractionPrompt", new List<GenericGameEventBase> { new StartCutsceneGameEvent() });
            });
            // The line-of-sight manager is removed before entering, so the spawner cannot register
            // with it during generation.
            Object.Destroy(LineOfSightManager.Instance.gameObject);
            m_world.EnterDungeon("1234");

            LostSchoolmate schoolmate = Object.FindObjectOfType<LostSchoolmate>();
            // No schoolmate asset is assigned to the spawned schoolmate.
            Assert.Null(schoolmate.SchoolmateSO);
            Assert.True(StartCutsceneGameEvent.bCutsceneActive);
            // The argument true gives the final schoolmate drop table.
            Assert.Same(m_world.FloorData.GetLostSchoolmateDropTable(true), schoolmate.DropTable);
            // The marker is counted as LostSchoolmate_Final, not LostSchoolmate.
            Assert.Equal(1, ExitRoomContent.m_dictUndiscoveredContent[MapMarkerType.LostSchoolmate_Final]);
            // A line-of-sight manager created after entering already lists the spawner, so the
            // spawner registers once a manager exists.
            Assert.Contains(schoolmate.GetComponent<LostSchoolmateDungeonSpawner>(), new GameObject("LineOfSight").AddComponent<LineOfSightManager>().liLineOfSightObjects);
            Assert.Empty(m_liErrors);
        }

        // Before the write the oldest files beyond 79 go (85 old files: Old-00..Old-05).
        [Fact]
        public void GenerationWritesItsDataFilesAndTheDebugLogs()
        {
            // Write times rise with i and all lie in the past, so Old-00 is the oldest. Old-05
            // must be deleted and Old-06 kept.
            string strFolder = Directory.CreateDirectory(Path.Combine(m_world.strPersistentDataPath, "GenerationData")).FullName;
            for (int i = 0; i < 85; i++)
            {
                string strPath = Path.Combine(strFolder, $"Old-{i:D2}.txt");
                File.WriteAllText(strPath, string.Empty);
                File.SetLastWriteTimeUtc(strPath, DateTime.UtcNow.AddHours(i - 100));
            }

            // An unlocked spell, so the data file lists it among the unlocked spells.
            PlayerEntityController.UnlockAbility(New<EntityAbility_SO>("Spell_Fireball"));
            m_world.EnterDungeon("1234");

            List<string> liFiles = Directory.GetFiles(strFolder).Select(Path.GetFileName).ToList();
            Assert.DoesNotContain("Old-05.txt", liFiles);
            Assert.Contains("Old-06.txt", liFiles);

            string strData = File.ReadAllText(m_world.strLatestGenerationDataFile());
            foreach (string strLine in new[] { "Generated layout is Layout_Crypt", "It was not a successive floor.", "spells unlocked: Spell_Fireball", "modifiers were active: \n", "Playing Coop? False" })
            {
                Assert.Contains(strLine, strData);
            }

            List<DungeonRoomRuntimeData> liRooms = Manager.RuntimeCollection.m_liRuntimeData;
            // Splitting on "SLOT: " gives one more piece than there are occurrences, so this
            // checks one SLOT block per generated room.
            Assert.Equal(liRooms.Count, strData.Split("SLOT: ").Length - 1);
            // Each room's encounter scene name is followed on the next line by its prop scene
            // name.
            Assert.All(liRooms, x => Assert.Contains($"{x.m_encounterSceneData.EncounterDesignScene.strSceneName}\nPROPSCENE: {x.m_encounterSceneData.EnvironmentProps.strSceneName}\n", strData));
            // The "spawned:" header is followed by the first entity selected in the first spawn
            // section of the first room.
            Assert.Contains("spawned: \n\n" + liRooms.SelectMany(x => x.m_liSpawnSections).SelectMany(x => x.liSelectedEntities).First().strDebugName, strData);

            // Both debug writers write into subfolders of the generation data folder.
            DungeonGenerationDebugWriter.LogSpawnSectionOrder();
            DungeonGenerationDebugWriter.LogEncounterData();
            Assert.Contains(" of room Entry", File.ReadAllText(Path.Combine(strFolder, "SpawnSectionOrder", "SpawnSectionOrder.txt")));
            string strEncounters = File.ReadAllText(Path.Combine(strFolder, "EncounterData", "EncounterData.txt"));
            // Only spawn sections handled per room are listed, each one followed by its selected
            // entities and their indices.
            Assert.All(liRooms.SelectMany(x => x.m_liSpawnSections.Where(y => y.bIsSpawnSectionHandledPerRoom).Select(y => $" SPAWN SECTION: {y.name} of ROOM: {x.m_dungeonRoom.strDungeonRoomName}\n"
                + string.Concat(y.liSelectedEntities.Select((z, i) => $"Selected entity of index {i} is {z.strDebugName}\n")))), x => Assert.Contains(x, strEncounters));
            Assert.Empty(m_liErrors);
        }

        /// <summary>
        /// Private manager field read through reflection.
        /// </summary>
        private static BoolVariable_SO FinalSchoolmateActive => (BoolVariable_SO)Get(Manager, "m_finalSchoolmateActive");

        /// <summary>
        /// The exit slot's private room content, which holds the undiscovered-marker counts.
        /// </summary>
        private RoomContent ExitRoomContent => (RoomContent)Get(m_world.dictSlots["Slot_Exit"], "m_roomContent");

        /// <summary>
        /// Saving the floor's guid as completed before entering is what makes challenge selection
        /// run for the floor.
        /// </summary>
        private void EnterCompletedFloor()
        {
            SaveLoadManager.Instance.SaveProgressionData("CompletedDungeonFloors", new List<string> { c_strFloorGuid });
            m_world.EnterDungeon("1234");
        }

        private static void Unlock(string _strMilestone)
        {
            ProgressionMilestoneBase_SO milestone = New<ProgressionMilestoneBase_SO>(_strMilestone);
            // The guid is set to the name so that a MilestoneReference built from the same string
            // matches the milestone.
            milestone.strGuid = _strMilestone;
            ProgressionSaveData.bUnlockProgressionMilestone(milestone);
        }

        private static void UnlockFactions(params int[] _arFactions)
        {
            // Indices refer to the host's faction milestone guid array.
            Array.ForEach(_arFactions, x => Unlock(s_arFactionMilestoneGuids[x]));
        }

        private static void EntityCondition(ChallengePoolEntryBase _entry, EntityDataEnums.Affiliation _eAffiliation)
        {
            // Turns on entity conditions and adds a condition that the affiliation equals the
            // given value.
            Set(_entry, "m_bUseEntityConditions", true);
            ((EntityDataConditionList)Get(_entry, "m_unlockEntityConditions")).liConditions
                .Add(new EntityDataCondition(EntityDataCondition.ConditionType.HasAffiliation, GenericDataConditionComparers.IsComparer.True, _eAffiliation));
        }

        private static void ProgressionCondition(ChallengePoolEntryBase _entry, string _strMilestone)
        {
            // Turns on progression conditions and adds the milestone to the entry's required list.
            Set(_entry, "m_bUseProgressionConditions", true);
            object conditions = Get(_entry, "m_progressionConditions");
            ((List<MilestoneReference>)Get(conditions, "m_liRequiredMilestones")).Add(new MilestoneReference(_strMilestone));
        }

        /// <summary>
        /// Runtime ScriptableObject whose name appears in the asserts, with "(Clone)" added once it
        /// is instantiated.
        /// </summary>
        private static T New<T>(string _strName) where T : ScriptableObject
        {
            T asset = ScriptableObject.CreateInstance<T>();
            asset.name = _strName;
            return asset;
        }
    }
}
