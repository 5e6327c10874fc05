/*
 * Serializable snapshot of a dungeon run: the seed and its visual form, floor GUID, daytime,
 * modifier flags, blocked bosses and artifacts, elapsed time, and a copy of the stat tracking
 * data. Separate calls fill the fields. CreateDataCopies and CopyBlockedArtifacts read global
 * state at the moment they are called. On load, GetBlockedArtifacts turns the stored names back
 * into assets, and bTryLoadFloorCoreScene resolves the floor's core scene into a non-serialized
 * field. Dispose empties the lists and drops the references, but leaves the seed, floor, daytime,
 * flag and time fields as they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELLEDEX.Artifacts;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Environment;
using ELLEDEX.SceneManagement;
using ELLEDEX.StatTrackingSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace ELLEDEX.DungeonSystem
{
    [Serializable]
    public class DungeonRunSaveData
    {
        [SerializeField] private int m_iDungeonParentSeed;
        [SerializeField] private string m_strSeedVisual;
        [SerializeField] private string m_strDungeonFloorGUID;
        [SerializeField] private Daytime m_eDaytime;
        [SerializeField] private bool m_bDungeonModifierActive;
        [SerializeField] private bool m_bVarietyModifierActive;
        [SerializeField] private bool m_bVolumeModifierActive;
        [SerializeField] private bool m_bChampionModifierActive;
        [SerializeField] private bool m_bFinalModifierActive;
        /// <summary>
        /// Stored as names so the save holds only strings.
        /// </summary>
        [SerializeField] private List<string> m_liBlockedBosses = new List<string>();
        [SerializeField] private List<string> m_liBlockedArtifacts = new List<string>();
        [SerializeField] private bool m_bSuccessiveFloor;
        /// <summary>
        /// Elapsed time is kept as ticks because Unity does not serialize TimeSpan; one second is
        /// 10,000,000 ticks.
        /// </summary>
        [SerializeField] private long m_lElapsedDungeonTicks;
        [SerializeField] private StatTrackingData m_statTrackingCopy;

        /// <summary>
        /// Not saved; bTryLoadFloorCoreScene rebuilds it from the floor GUID.
        /// </summary>
        [NonSerialized] public AssetReferenceSceneAsset m_floorCoreSceneAsset;

        public int iDungeonParentSeed { get => m_iDungeonParentSeed; set => m_iDungeonParentSeed = value; }
        public string strSeedVisual { get => m_strSeedVisual; set => m_strSeedVisual = value; }
        public string strDungeonFloorGUID { get => m_strDungeonFloorGUID; set => m_strDungeonFloorGUID = value; }
        public Daytime eDaytime => m_eDaytime;

        public bool bDungeonModifierActive => m_bDungeonModifierActive;
        public bool bVarietyModifierActive => m_bVarietyModifierActive;
        public bool bVolumeModifierActive => m_bVolumeModifierActive;
        public bool bChampionModifierActive => m_bChampionModifierActive;
        public bool bFinalModifierActive => m_bFinalModifierActive;

        public bool bSuccessiveFloor => m_bSuccessiveFloor;
        public TimeSpan ElapsedDungeonTimeSpan => TimeSpan.FromTicks(m_lElapsedDungeonTicks);
        public StatTrackingData StatTrackingCopy => m_statTrackingCopy;

        public void UpdateDaytime(Daytime _eDaytime)
        {
            m_eDaytime = _eDaytime;
        }

        public void SaveDungeonModifier(bool _bDungeonModifier, bool _bVariety, bool _bVolume, bool _bChampion, bool _bAllModifiers)
        {
            m_bDungeonModifierActive = _bDungeonModifier;
            m_bVarietyModifierActive = _bVariety;
            m_bVolumeModifierActive = _bVolume;
            m_bChampionModifierActive = _bChampion;
            m_bFinalModifierActive = _bAllModifiers;
        }

        public void SetSuccessiveFloor(bool _bSuccessiveFloor)
        {
            m_bSuccessiveFloor = _bSuccessiveFloor;
        }

        public void SaveElapsedTimeSpan(TimeSpan _elapsed)
        {
            m_lElapsedDungeonTicks = _elapsed.Ticks;
        }

        public void CreateDataCopies()
        {
            // Reads the StatTracker singleton at call time, so the copy reflects the stats as they
            // are at that moment.
            m_statTrackingCopy = StatTracker.Instance.CopyTrackingData();
        }

        public void CopyBlockedArtifacts()
        {
            // Replaces the saved list with the names of the artifacts spawned so far, skipping
            // null entries.
            m_liBlockedArtifacts = ArtifactSpawner.s_liSpawnedArtifacts.Where(x => x != null).Select(x => x.name).ToList();
        }

        public void CopyBlockedBosses(List<string> _liBlockedBosses)
        {
            // Copies the list, so later changes by the caller do not alter the saved data.
            m_liBlockedBosses = new List<string>(_liBlockedBosses);
        }

        public List<string> GetBlockedBosses()
        {
            // Returns a copy, so callers can change it without touching the save.
            return new List<string>(m_liBlockedBosses);
        }

        // The blocked artifacts are saved by name, their address in the Addressables catalog.
        public List<ArtifactContainer> GetBlockedArtifacts()
        {
            // Loads each name as an Addressables key and blocks with WaitForCompletion until it is
            // done. Names whose load yields null are left out.
            return m_liBlockedArtifacts.Select(x => Addressables.LoadAssetAsync<ArtifactContainer>(x).WaitForCompletion()).Where(x => x != null).ToList();
        }

        // A loaded run resumes in the core scene of its floor.
        public bool bTryLoadFloorCoreScene()
        {
            DungeonFloorData floorData = DungeonGenerationManager.LoadDungeonFloorData(m_strDungeonFloorGUID);
            // An unknown GUID, or floor data with no core scene, leaves the field null.
            m_floorCoreSceneAsset = floorData != null ? floorData.FloorCoreScene : null;

            // True only when the floor data exists, has a core scene reference, and that reference
            // has a valid runtime key.
            return m_floorCoreSceneAsset != null && m_floorCoreSceneAsset.RuntimeKeyIsValid();
        }

        public void Dispose()
        {
            // Clears the lists in place rather than replacing them.
            m_liBlockedBosses.Clear();
            m_liBlockedArtifacts.Clear();
            m_statTrackingCopy = null;
            m_floorCoreSceneAsset = null;
        }
    }
}
