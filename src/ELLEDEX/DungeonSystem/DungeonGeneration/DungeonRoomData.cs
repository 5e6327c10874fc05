/*
 * A ScriptableObject describing one dungeon room. It lists the scenes that make up the room:
 * blockout, static encounter, static environment and environment audio. For each encounter type it
 * holds a flag plus a list of encounter-and-props scene pairs to choose from. EncounterSceneData
 * is one such pair, and its checks report whether each Addressables reference is assigned and has
 * a valid runtime key before loading. The runtime room type is a plain property set while the game
 * runs and is not saved with the asset.
 */
using ELLEDEX.SceneManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [CreateAssetMenu(fileName = "DungeonRoomData_FLOORNAME_LABEL_ID", menuName = "Dungeon/Generation/Room Data")]
    public class DungeonRoomData : ScriptableObject
    {
        /// <summary>
        /// This is an auto-property, so Unity does not serialize it. Its value exists only in
        /// memory after something sets it.
        /// </summary>
        public DungeonRoom.DungeonRoomType eRuntimeRoomType { set; get; }

        [SerializeField]
        private bool m_bSkipBlockoutScene;
        [SerializeField]
        private AssetReferenceSceneAsset m_levelBlockoutScene;
        [SerializeField]
        private AssetReferenceSceneAsset m_staticEncounterScene;
        /// <summary>
        /// Lists start empty rather than null, so an asset created from the menu can be iterated
        /// before anything is added.
        /// </summary>
        [SerializeField]
        private List<EncounterSceneData> m_liGenericEncounterDesignScenes = new List<EncounterSceneData>();
        /// <summary>
        /// Each has-flag is its own serialized field and is not computed from the matching list's
        /// count.
        /// </summary>
        [SerializeField]
        private bool m_bHasGenericEncounter;
        [SerializeField]
        private List<EncounterSceneData> m_liGoalEncounterDesignScenes = new List<EncounterSceneData>();
        [SerializeField]
        private bool m_bHasGoalEncounter;
        [SerializeField]
        private List<EncounterSceneData> m_liEventEncounterDesignScenes = new List<EncounterSceneData>();
        [SerializeField]
        private bool m_bHasEventEncounter;
        [SerializeField]
        private List<EncounterSceneData> m_liChallengeEncounterDesignScenes = new List<EncounterSceneData>();
        [SerializeField]
        private bool m_bHasChallengeEncounter;
        [SerializeField]
        private List<EncounterSceneData> m_liShopEncounterDesignScenes = new List<EncounterSceneData>();
        [SerializeField]
        private bool m_bHasShopEncounter;
        [SerializeField]
        private AssetReferenceSceneAsset m_staticEnvironmentScene;
        [SerializeField]
        private AssetReferenceSceneAsset m_environmentAudioScene;

        #region Properties
        public bool bSkipBlockoutScene => m_bSkipBlockoutScene;
        public AssetReferenceSceneAsset LevelBlockoutScene => m_levelBlockoutScene;
        public AssetReferenceSceneAsset StaticEncounterScene => m_staticEncounterScene;
        public bool bHasGenericEncounter => m_bHasGenericEncounter;
        public List<EncounterSceneData> liGenericEncounterDesignScenes => m_liGenericEncounterDesignScenes;
        public bool bHasGoalEncounter => m_bHasGoalEncounter;
        public List<EncounterSceneData> liGoalEncounterDesignScenes => m_liGoalEncounterDesignScenes;
        public bool bHasEventEncounter => m_bHasEventEncounter;
        public List<EncounterSceneData> liEventEncounterDesignScenes => m_liEventEncounterDesignScenes;
        public bool bHasChallengeEncounter => m_bHasChallengeEncounter;
        public List<EncounterSceneData> liChallengeEncounterDesignScenes => m_liChallengeEncounterDesignScenes;
        public bool bHasShopEncounter => m_bHasShopEncounter;
        public List<EncounterSceneData> liShopEncounterDesignScenes => m_liShopEncounterDesignScenes;
        public AssetReferenceSceneAsset StaticEnvironmentScene => m_staticEnvironmentScene;
        public AssetReferenceSceneAsset EnvironmentAudioScene => m_environmentAudioScene;
        #endregion

        #region Private Validate Methods
        /// <summary>
        /// True only when both the static environment scene and the environment audio scene are
        /// assigned and have valid runtime keys.
        /// </summary>
        private bool bHasStaticEnvironmentAndAudio => bValidateStaticEnvironmentScene && bValidateEnvironmentAudioScene;
        /// <summary>
        /// Each check first tests for a missing reference, then calls the Addressables
        /// RuntimeKeyIsValid, so a reference with no asset chosen also fails.
        /// </summary>
        private bool bValidateBlockOutScene => m_levelBlockoutScene != null && m_levelBlockoutScene.RuntimeKeyIsValid();
        private bool bValidateStaticEncounterScene => m_staticEncounterScene != null && m_staticEncounterScene.RuntimeKeyIsValid();
        private bool bValidateStaticEnvironmentScene => m_staticEnvironmentScene != null && m_staticEnvironmentScene.RuntimeKeyIsValid();
        private bool bValidateEnvironmentAudioScene => m_environmentAudioScene != null && m_environmentAudioScene.RuntimeKeyIsValid();
        #endregion
    }

    /// <summary>
    /// One selectable encounter variant: an encounter design scene paired with the props scene that
    /// goes with it.
    /// </summary>
    [Serializable]
    public class EncounterSceneData
    {
        [SerializeField]
        private AssetReferenceSceneAsset m_encounterDesignScene;
        [SerializeField]
        private AssetReferenceSceneAsset m_environmentPropsScene;

        public AssetReferenceSceneAsset EncounterDesignScene => m_encounterDesignScene;
        public AssetReferenceSceneAsset EnvironmentProps => m_environmentPropsScene;

        /// <summary>
        /// Both public checks wrap the private validators below. They return false when the
        /// reference is null or its runtime key is invalid, so callers can skip loading that scene.
        /// </summary>
        public bool bIsEncounterSceneValidToLoad()
        {
            return bValidateEncounterDesignScene;
        }

        public bool bIsRoomPropSceneValidToLoad()
        {
            return bValidateEnvironmentPropsScene;
        }

        private bool bValidateEncounterDesignScene => m_encounterDesignScene != null && m_encounterDesignScene.RuntimeKeyIsValid();
        private bool bValidateEnvironmentPropsScene => m_environmentPropsScene != null && m_environmentPropsScene.RuntimeKeyIsValid();
    }
}
