/*
 * Chooses one combat and one exploration challenge for a dungeon floor, registers them with
 * ChallengeManager and announces each change through static events. StartChallengeSelection clears
 * earlier tasks first. For each category it takes the forced static task if one is set, or else
 * draws an unlocked task at random from the floor's pool using the run's seeded Random. Each
 * selected copy is registered with the floor's drop table. The instance subscribes to game-state
 * changes on construction. Once the state leaves InDungeon, it resets the run counter, clears
 * tasks and unsubscribes itself.
 */
using System;
using LB_Utility.Extensions;
using LB_Utility.Singletons;
using ELLEDEX.Challenges;
using ELLEDEX.DropFramework;
using ELLEDEX.EntityAbilities;
using ELLEDEX.GameState;
using ELLEDEX.TaskSystem;
using UnityEngine;
using UnityEngine.Serialization;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class DungeonChallengeSelector
    {
        public TaskBase_SO SelectedCombatChallenge { get; private set; }
        public TaskBase_SO SelectedExplorationChallenge { get; private set; }
        private DungeonFloorData m_floorData;
        private GameConstants.RandomSeedData m_seedData;
        private TaskBase_SO m_selectedProwessBaseChallenge;

        public DungeonChallengeSelector(DungeonFloorData _floorData, GameConstants.RandomSeedData _seedData)
        {
            m_floorData = _floorData;
            m_seedData = _seedData;

            // The subscription stays until ClearChallengesAndDispose removes it. A selector
            // dropped without that call keeps receiving state changes through this static event.
            GameStateManager.OnGameStateChanged += OnGameStateChanged;
        }

        public static event Action<TaskBase_SO, DropTable> ChallengeRegistered;
        public static event Action<TaskBase_SO> ChallengeRemoved;
        public static event Action ChallengesCleared;

        /// <summary>
        /// When assigned, these bypass the floor's bDisableChallenge flag and its pool, and each
        /// selection instantiates a fresh copy of them.
        /// </summary>
        public static TaskBase_SO s_forcedCombatChallenge;
        public static TaskBase_SO s_forcedExplorationChallenge;

        /// <summary>
        /// Any state other than InDungeon ends the run for this selector, so after the first such
        /// change it no longer listens.
        /// </summary>
        private void OnGameStateChanged(GameStateManager.GameState _eGameState)
        {
            if (_eGameState == GameStateManager.GameState.InDungeon)
            {
                return;
            }
            
            ChallengeManager.Instance.ResetCompletedChallengesDuringRunCounter();
            ClearChallengesAndDispose();
        }

        public void StartChallengeSelection()
        {
            // Clearing runs before the null check, so a selector lacking floor or seed data still
            // wipes earlier tasks.
            ClearChallenges();
            if (m_floorData == null || m_seedData == null)
            {
                Debug.LogError("Either the Floordata, or the SeedData was null. Could not select any challenges!!");
                return;
            }

            SelectCombatChallenge();
            SelectExplorationChallenge();
            
            // A category left null by selection is skipped inside RegisterTask, so a disabled or
            // empty pool registers nothing.
            RegisterTask(SelectedCombatChallenge, m_floorData.CombatChallenges.DropTable, true);
            RegisterTask(SelectedExplorationChallenge, m_floorData.ExplorationChallenges.DropTable, true);

            if (!m_floorData.bDisableBonusChallengeReward)
            {
                RegisterBonusDropTable();
            }
        }

        /// <summary>
        /// The previous task is removed and ChallengeRemoved is raised before the replacement is
        /// copied and registered, so listeners see the removal first.
        /// </summary>
        public void SetCombatChallenge(TaskBase_SO _newCombatChallenge)
        {
            if (SelectedCombatChallenge != null)
            {
                ChallengeManager.Instance.RemoveTask(SelectedCombatChallenge);
                ChallengeRemoved?.Invoke(SelectedCombatChallenge);
            }

            SelectedCombatChallenge = UnityEngine.Object.Instantiate(_newCombatChallenge);
            RegisterTask(SelectedCombatChallenge, m_floorData.CombatChallenges.DropTable, true);
        }

        public void SetExplorationChallenge(TaskBase_SO _newExplorationChallenge)
        {
            if (SelectedExplorationChallenge != null)
            {
                ChallengeManager.Instance.RemoveTask(SelectedExplorationChallenge);
                ChallengeRemoved?.Invoke(SelectedExplorationChallenge);
            }

            SelectedExplorationChallenge = UnityEngine.Object.Instantiate(_newExplorationChallenge);
            RegisterTask(SelectedExplorationChallenge, m_floorData.ExplorationChallenges.DropTable, true);
        }
        
        private void SelectExplorationChallenge()
        {
            if (s_forcedExplorationChallenge)
            {
                SelectedExplorationChallenge = UnityEngine.Object.Instantiate(s_forcedExplorationChallenge);
                return;
            }
            
            if (!m_floorData.ExplorationChallenges.bDisableChallenge)
            {
                SelectedExplorationChallenge = GetInstantiatedTask(m_floorData.ExplorationChallenges.ChallengePool);
            }
        }
        
        private void SelectCombatChallenge()
        {
            if (s_forcedCombatChallenge)
            {
                SelectedCombatChallenge = UnityEngine.Object.Instantiate(s_forcedCombatChallenge);
                return;
            }
            
            if (!m_floorData.CombatChallenges.bDisableChallenge)
            {
                SelectedCombatChallenge = GetInstantiatedTask(m_floorData.CombatChallenges.ChallengePool);
            }
        }

        public void ClearChallengesAndDispose()
        {
            ClearChallenges();
            
            GameStateManager.OnGameStateChanged -= OnGameStateChanged;
        }

        /// <summary>
        /// The null-conditional lets this run when no ChallengeManager instance exists, and
        /// ChallengesCleared fires either way.
        /// </summary>
        internal void ClearChallenges()
        {
            ChallengeManager.Instance?.ClearTasks();
            ChallengesCleared?.Invoke();
        }

        public void RegisterBonusDropTable()
        {
            ChallengeManager.Instance.RegisterBonusDropTable(m_floorData.BonusChallengeReward);
        }

        private void RegisterTask(TaskBase_SO _task, DropTable _dropTable, bool _bStart)
        {
            if (_task == null)
            {
                return;
            }

            ChallengeManager.Instance.RegisterTask(_task, _dropTable, _bStart);
            ChallengeRegistered?.Invoke(_task, _dropTable);
        }

        /// <summary>
        /// Returns a copy, never the pool asset itself. An empty list yields null even when
        /// bForceChallenge is set, because the count check comes first. Otherwise it collects the
        /// entries whose unlock conditions pass and picks one by index through the seeded
        /// RandomInstance, so the same seed state gives the same pick.
        /// </summary>
        private TaskBase_SO GetInstantiatedTask(DungeonFloorChallengePool _pool)
        {
            if (_pool == null || _pool.liFloorChallenges.Count == 0)
            {
                return null;
            }
            
            if (_pool.bForceChallenge)
            {
                return UnityEngine.Object.Instantiate(_pool.ForcedTask);
            }
            
            var unlockedTasks = new System.Collections.Generic.List<TaskBase_SO>();
            for (int i = 0; i < _pool.liFloorChallenges.Count; i++)
            {
                if (_pool.liFloorChallenges[i].bIsChallengeUnlocked())
                {
                    unlockedTasks.Add(_pool.liFloorChallenges[i].Task);
                }
            }
            
            if (unlockedTasks.Count == 0)
            {
                return null;
            }
            
            unlockedTasks.GetRandomElementWithSystemSeed(-1, out var taskIndex, m_seedData.RandomInstance);
            
            return UnityEngine.Object.Instantiate(unlockedTasks[taskIndex]);
        }
    }
}
