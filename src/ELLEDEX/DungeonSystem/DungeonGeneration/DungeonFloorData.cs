/*
 * Holds one dungeon floor's generation settings as a ScriptableObject asset: tier modifiers, power
 * budgets, enemy, reward and prop pools, scene references, encounter amounts and room lists. Most
 * members simply expose serialized values for the generator to read. The methods choose pools by
 * room type, spawn section, modifier flag or milestone state. The combining methods merge several
 * pools into one new list of data sheets through GetDataSheetsOfPool. RoomDataLists keeps a room
 * list with per-encounter scene counts, which GetEncounterTypeSum recomputes.
 */
using System;
using System.Collections.Generic;
using LB_Utility.Extensions;
using LB_Utility.Unity;
using ELLEDEX.DropFramework;
using ELLEDEX.Entities;
using ELLEDEX.PlayerProgression;
using ELLEDEX.SceneManagement;
using ELLEDEX.StatTrackingSystem;
using ELLEDEX.Database;
using ELLEDEX.Loca;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Serialization;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
	/// <summary>
	/// Lets designers create floor assets from the asset menu, with a default file name that
	/// includes a floor-name placeholder.
	/// </summary>
	[CreateAssetMenu(fileName = "DungeonFloorData_FLOORNAME", menuName = "Dungeon/Generation/Floor Data")]
	public class DungeonFloorData : ScriptableObject, IAssetGuidProvider
	{
		[SerializeField]
		private CustomLocalizedString m_name;
		
		/// <summary>
		/// FormerlySerializedAs makes assets saved under the old name m_bFinalFloor load into this
		/// field. Renaming it again without keeping this mapping would reset the flag on existing
		/// assets.
		/// </summary>
		[FormerlySerializedAs("m_bFinalFloor")]
		[SerializeField]
		private bool m_bHasNoSchoolmates = false;

		[SerializeField]
		private ScriptableObjectDatabaseType m_eLostSchoolmatesDatabaseType;

		/// <summary>
		/// Returned by GetLostSchoolmateDropTable when its flag is false.
		/// </summary>
		[SerializeField]
		private DropTable m_lostSchoolmatesDropTable = null;

		/// <summary>
		/// Returned by GetLostSchoolmateDropTable when its flag is true.
		/// </summary>
		[SerializeField]
		private DropTable m_finalSchoolmateDropTable = null;

		/// <summary>
		/// Gates GetGoldHoarderDataSheetPool: the gold hoarder pool is handed out only while this
		/// milestone is unlocked.
		/// </summary>
		[SerializeField]
		private ScriptableObjectDatabaseEntryReference<ProgressionMilestoneBase_SO> m_goldHoarderMilestone;

		[SerializeField]
		[Tooltip("Increase the Tier of all entities by the defined amount")]
		private int m_iTierModifier = 0;

		[SerializeField]
		[Tooltip("Increase the Tier of all entities in challenge rooms by the defined amount")]
		private int m_iChallengeRoomTierModifier = 0;

		/// <summary>
		/// Defaults to 4, so new assets raise boss tiers under the champion modifier unless
		/// changed.
		/// </summary>
		[SerializeField]
		[Tooltip("If the champion modifier is active, increase the Tier of all bosses by the defined amount")]
		private int m_iChampionTierModifier = 4;

		/// <summary>
		/// The power budgets come in eight room variants: solo or coop, normal or challenge room,
		/// with or without the volume modifier. The boss has two more. This class only stores them,
		/// and callers pick the variant.
		/// </summary>
		[SerializeField]
		[Tooltip("Defines the total power value each room has.")]
		private int m_iRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each challenge room has.")]
		private int m_iChallengeRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each room has when the volume modifier is active.")]
		private int m_iVolumeModifierRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each challenge room has when the volume modifier is active.")]
		private int m_iVolumeModifierChallengeRoomPowerValue;
		
		/// <summary>
		/// Coop counterpart of m_iRoomPowerValue, read through iCoopRoomPowerValue. The same
		/// pattern holds for the next three coop fields.
		/// </summary>
		[SerializeField]
		[Tooltip("Defines the total power value each room has.")]
		private int m_iCoopRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each challenge room has.")]
		private int m_iCoopChallengeRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each room has when the volume modifier is active.")]
		private int m_iCoopVolumeModifierRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value each challenge room has when the volume modifier is active.")]
		private int m_iCoopVolumeModifierChallengeRoomPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value for the boss encounter.")]
		private int m_iBossPowerValue;

		[SerializeField]
		[Tooltip("Defines the total power value for the boss encounter when the boss modifier is active.")]
		private int m_iBossModifierPowerValue;

		/// <summary>
		/// Float offset read through fBossBaseHealthModifier. The volume variant below defaults to
		/// 0, so it adds nothing unless set.
		/// </summary>
		[Tooltip("Defines the health offset a boss is granted when spawned in this floor.")]
		[SerializeField]
		private float m_fBossBaseHealthModifier;

		[Tooltip("Adds a health offset to boss health when the volume modifier is active.")]
		[SerializeField]
		private float m_fBossBaseHealthVolumeModifier = 0f;
		
		/// <summary>
		/// The null-conditional returns null instead of throwing when no localized string is
		/// assigned.
		/// </summary>
		public string strUnlocalizedName => m_name?.strUnlocalizedText;

		/// <summary>
		/// Like strUnlocalizedName, this yields null when m_name is unassigned; otherwise it
		/// returns the localized text.
		/// </summary>
		public string strFloorName => m_name?.strGetLocalizedText();
		public bool bShowFloorEnteredPopup => m_bShowFloorEnteredPopup;
		/// <summary>
		/// Defaults to true, so the floor-entered popup shows unless a designer turns it off.
		/// </summary>
		[SerializeField]
		private bool m_bShowFloorEnteredPopup = true;
		public bool bHasNoSchoolmates => m_bHasNoSchoolmates;
		public ScriptableObjectDatabaseType eLostSchoolmatesDatabaseType => m_eLostSchoolmatesDatabaseType;

		public int iTierModifier => m_iTierModifier;

		public int iChallengeRoomTierModifier => m_iChallengeRoomTierModifier;

		public int iChampionTierModifier => m_iChampionTierModifier;

		public int iRoomPowerValue => m_iRoomPowerValue;

		public int iChallengeRoomPowerValue => m_iChallengeRoomPowerValue;

		public int iVolumeModifierRoomPowerValue => m_iVolumeModifierRoomPowerValue;

		public int iVolumeModifierChallengeRoomPowerValue => m_iVolumeModifierChallengeRoomPowerValue;
		
		public int iCoopRoomPowerValue => m_iCoopRoomPowerValue;

		public int iCoopChallengeRoomPowerValue => m_iCoopChallengeRoomPowerValue;

		public int iCoopVolumeModifierRoomPowerValue => m_iCoopVolumeModifierRoomPowerValue;

		public int iCoopVolumeModifierChallengeRoomPowerValue => m_iCoopVolumeModifierChallengeRoomPowerValue;

		public int iBossPowerValue => m_iBossPowerValue;

		public int iBossModifierPowerValue => m_iBossModifierPowerValue;

		public float fBossBaseHealthModifier => m_fBossBaseHealthModifier;

		public float fBossBaseHealthVolumeModifier => m_fBossBaseHealthVolumeModifier;

		/// <summary>
		/// Enemy pools come in base, variety and champion tiers for room types A, B, C and
		/// challenge rooms. Bosses have only base and variety pools, so no champion flag ever adds
		/// boss sheets. Any pool may be left null; the combining methods skip null pools.
		/// </summary>
		[SerializeField]
		private EntityDataSheetPool m_roomTypeABaseEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeAVarietyEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeAChampionEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeBBaseEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeBVarietyEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeBChampionEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeCBaseEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeCVarietyEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_roomTypeCChampionEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_challengeBaseEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_challengeVarietyEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_challengeChampionEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_bossEnemies = null;

		[SerializeField]
		private EntityDataSheetPool m_varietyBossEnemies = null;

		public EntityDataSheetPool RoomTypeABaseEnemies => m_roomTypeABaseEnemies;

		public EntityDataSheetPool RoomTypeAVarietyEnemies => m_roomTypeAVarietyEnemies;

		public EntityDataSheetPool RoomTypeAChampionEnemies => m_roomTypeAChampionEnemies;

		public EntityDataSheetPool RoomTypeBBaseEnemies => m_roomTypeBBaseEnemies;

		public EntityDataSheetPool RoomTypeBVarietyEnemies => m_roomTypeBVarietyEnemies;

		public EntityDataSheetPool RoomTypeBChampionEnemies => m_roomTypeBChampionEnemies;

		public EntityDataSheetPool RoomTypeCBaseEnemies => m_roomTypeCBaseEnemies;

		public EntityDataSheetPool RoomTypeCVarietyEnemies => m_roomTypeCVarietyEnemies;

		public EntityDataSheetPool RoomTypeCChampionEnemies => m_roomTypeCChampionEnemies;

		public EntityDataSheetPool ChallengeBaseEnemies => m_challengeBaseEnemies;

		public EntityDataSheetPool ChallengeVarietyEnemies => m_challengeVarietyEnemies;

		public EntityDataSheetPool ChallengeChampionEnemies => m_challengeChampionEnemies;

		public EntityDataSheetPool BossEnemies => m_bossEnemies;

		public EntityDataSheetPool VarietyBossEnemies => m_varietyBossEnemies;

		[SerializeField]
		private EntityDataSheetPool m_explorationRewards = null;

		/// <summary>
		/// Not exposed through GetDataSheetPool; callers reach it through
		/// GetGoldHoarderDataSheetPool, which applies the milestone check.
		/// </summary>
		[SerializeField]
		private EntityDataSheetPool m_goldHoarderPool = null;

		/// <summary>
		/// Returned by liGetAdditionalDataSheetPools for ExplorationRewardSpawn. It stays null if
		/// never assigned.
		/// </summary>
		[SerializeField]
		private List<EntityDataSheetPool> m_liAdditionalExplorationRewards = null;

		public EntityDataSheetPool ExplorationRewards => m_explorationRewards;

		public EntityDataSheetPool GoldHoarderPool => m_goldHoarderPool;

		public List<EntityDataSheetPool> liAdditionalExplorationRewards => m_liAdditionalExplorationRewards;

		[SerializeField]
		private EntityDataSheetPool m_gameplayProps = null;

		[SerializeField]
		private List<EntityDataSheetPool> m_liAdditionalGameplayProps = null;

		public EntityDataSheetPool GameplayProps => m_gameplayProps;

		public List<EntityDataSheetPool> liAdditionalGameplayProps => m_liAdditionalGameplayProps;

		/// <summary>
		/// OnSecretRewardValueChanged performs the nulling the tooltip describes.
		/// </summary>
		[Tooltip("This field can only contain weighted entity datasheet pools. If this is directly nulled after you referenced a pool, it was not a weighted one.")]
		[SerializeField]
		private EntityDataSheetPool m_secretRewards = null;

		public EntityDataSheetPool SecretRewards => m_secretRewards;

		/// <summary>
		/// Clears a non-weighted pool from m_secretRewards and logs a warning. A null value is left
		/// untouched. The check only runs when this method is invoked; assigning the field by other
		/// means is not checked.
		/// </summary>
		private void OnSecretRewardValueChanged()
		{
			if (m_secretRewards == null)
			{
				return;
			}

			if (m_secretRewards.bIsWeightedPool == false)
			{
				m_secretRewards = null;
				Debug.LogWarning("You tried to enter a not-weighted pool into the secret rewards. Please repeat with a correct pool.");
			}
		}

		/// <summary>
		/// Exposed through CombatChallenges and ExplorationChallenges further down; this class
		/// applies no logic to them.
		/// </summary>
		[SerializeField]
		private DungeonFloorChallengeEntry m_combatChallenges = null;

		[SerializeField]
		private DungeonFloorChallengeEntry m_explorationChallenges = null;

		[SerializeField]
		private bool m_bDisableBonusChallengeRewards = false;

		/// <param name="_bUseVarietyPools">Whether to also collect data sheets from existing VARIETY pools of this floor (if any).</param>
		/// <param name="_bUseChampionPools">Whether to also collect data sheets from existing CHAMPION pools of this floor (if any).</param>
		/// <returns>Collected Data Sheets from this floor data that exists for spawning.</returns>
		public List<EntityDataSheet> GetCombinedDataSheetPools(bool _bUseVarietyPools, bool _bUseChampionPools)
		{
			List<EntityDataSheet> liRuntimeDataSheetPool = new List<EntityDataSheet>();

			/* Get all data sheet pools for enemies. */
			if (_bUseVarietyPools)
			{
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeAVarietyEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBVarietyEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCVarietyEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeVarietyEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_varietyBossEnemies);
			}

			if (_bUseChampionPools)
			{
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeAChampionEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBChampionEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCChampionEnemies);
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeChampionEnemies);
			}


			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeABaseEnemies);
			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBBaseEnemies);
			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCBaseEnemies);

			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeBaseEnemies);

			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_bossEnemies);

			return liRuntimeDataSheetPool;
		}

		/// <summary>
		/// Unlike GetCombinedDataSheetPools, this method adds the base pool first, then variety,
		/// then champion, and covers only one room type. It adds no challenge or boss sheets. A
		/// room type other than A, B or C matches no case and yields an empty list.
		/// </summary>
		public List<EntityDataSheet> GetCombinedDataSheetPoolsByRoomType(DungeonRoom.DungeonRoomType _eRoomType, bool _bUseVarietyPools, bool _bUseChampionPools)
		{
			List<EntityDataSheet> liRuntimeDataSheetPool = new List<EntityDataSheet>();

			switch (_eRoomType)
			{
				case DungeonRoom.DungeonRoomType.A:
					GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeABaseEnemies);
					if (_bUseVarietyPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeAVarietyEnemies);
					}

					if (_bUseChampionPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeAChampionEnemies);
					}
					break;
				case DungeonRoom.DungeonRoomType.B:
					GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBBaseEnemies);
					if (_bUseVarietyPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBVarietyEnemies);
					}

					if (_bUseChampionPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeBChampionEnemies);
					}
					break;
				case DungeonRoom.DungeonRoomType.C:
					GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCBaseEnemies);
					if (_bUseVarietyPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCVarietyEnemies);
					}

					if (_bUseChampionPools)
					{
						GetDataSheetsOfPool(liRuntimeDataSheetPool, m_roomTypeCChampionEnemies);
					}
					break;
			}

			return liRuntimeDataSheetPool;
		}

		/// <returns>Collected challenge room Data Sheets from this floor data that exists for spawning.</returns>
		/// <param name="_bUseVarietyPools">Whether to also collect data sheets from existing VARIETY pools of this floor (if any).</param>
		/// <param name="_bUseChampionPools">Whether to also collect data sheets from existing CHAMPION pools of this floor (if any).</param>
		public List<EntityDataSheet> GetCombinedChallengeDataSheetPools(bool _bUseVarietyPools, bool _bUseChampionPools)
		{
			List<EntityDataSheet> liRuntimeDataSheetPool = new List<EntityDataSheet>();

			/* Get all data sheet pools for enemies. */
			if (_bUseVarietyPools)
			{
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeVarietyEnemies);
			}

			if (_bUseChampionPools)
			{
				GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeChampionEnemies);
			}

			GetDataSheetsOfPool(liRuntimeDataSheetPool, m_challengeBaseEnemies);

			return liRuntimeDataSheetPool;
		}

		/// <param name="_bVarietyModifierActive">Whether the variety modifier is active (true) or not (false).</param>
		/// <returns>Either the <see cref="m_bossEnemies">base</see>- or <see cref="m_varietyBossEnemies">variety</see>-boss pool.</returns>
		public EntityDataSheetPool GetBossDataSheetPool(bool _bVarietyModifierActive)
		{
			// There is no fallback here: with the variety modifier on and no variety boss pool
			// assigned, this returns null rather than the base pool.
			if (_bVarietyModifierActive)
			{
				return m_varietyBossEnemies;
			}

			return m_bossEnemies;
		}

		/// <summary>
		/// Appends into the caller's list instead of returning a new one, so the three combining
		/// methods can build one list across many pools. A null pool is skipped without touching
		/// the list.
		/// </summary>
		private void GetDataSheetsOfPool(List<EntityDataSheet> _liRuntimeDataSheetPool, EntityDataSheetPool _datasheetPool)
		{
			/* In case the data sheet pool has not been referenced, just ignore it. */
			if (_datasheetPool == null)
			{
				return;
			}

			for (int iSheetIdx = 0; iSheetIdx < _datasheetPool.liDataSheetPoolEntries.Count; ++iSheetIdx)
			{
				// bAddIfNotContains is used so that a sheet shared by several pools is not listed
				// twice in the combined result.
				_liRuntimeDataSheetPool.bAddIfNotContains(_datasheetPool.liDataSheetPoolEntries[iSheetIdx].EntityDataSheet);
			}
		}

		/// <summary>
		/// Maps a spawn section type to a single pool. ChallengeEnemySpawn always gets the base
		/// challenge pool, whatever the variety or champion state. Any section not listed returns
		/// null, as does an unassigned pool, so callers must handle null.
		/// </summary>
		public EntityDataSheetPool GetDataSheetPool(DungeonRoomSpawnSection.SpawnSectionType _eSectionType)
		{
			/* Pick the correct pool for the spawn section. */
			switch (_eSectionType)
			{
				case DungeonRoomSpawnSection.SpawnSectionType.ChallengeEnemySpawn:
					return m_challengeBaseEnemies;
				case DungeonRoomSpawnSection.SpawnSectionType.ExplorationRewardSpawn:
					return m_explorationRewards;
				case DungeonRoomSpawnSection.SpawnSectionType.GameplayPropSpawn:
					return m_gameplayProps;
				case DungeonRoomSpawnSection.SpawnSectionType.SecretRewardSpawn:
					return m_secretRewards;
				default:
					return null;
			}
		}

		/// <summary>
		/// Checks the milestone through the static ProgressionSaveData on each call, so the result
		/// follows the current save state. A locked milestone yields null even when a pool is
		/// assigned.
		/// </summary>
		public EntityDataSheetPool GetGoldHoarderDataSheetPool()
		{
			return ProgressionSaveData.bIsProgressionMilestoneUnlocked(m_goldHoarderMilestone) ? m_goldHoarderPool : null;
		}

		/// <summary>
		/// Only exploration rewards and gameplay props have additional pool lists; every other
		/// section returns null. The returned list is the serialized field itself, not a copy.
		/// </summary>
		public List<EntityDataSheetPool> liGetAdditionalDataSheetPools(DungeonRoomSpawnSection.SpawnSectionType _eSectionType)
		{
			/* Pick the correct additional pool list for the spawn section. */
			switch (_eSectionType)
			{
				case DungeonRoomSpawnSection.SpawnSectionType.ExplorationRewardSpawn:
					return m_liAdditionalExplorationRewards;
				case DungeonRoomSpawnSection.SpawnSectionType.GameplayPropSpawn:
					return m_liAdditionalGameplayProps;
				default:
					return null;
			}
		}

		public DungeonFloorChallengeEntry CombatChallenges => m_combatChallenges;

		public DungeonFloorChallengeEntry ExplorationChallenges => m_explorationChallenges;

		public bool bDisableBonusChallengeReward => m_bDisableBonusChallengeRewards;

		/// <summary>
		/// Read through BonusChallengeReward. Whether it is used alongside
		/// bDisableBonusChallengeReward is up to the caller.
		/// </summary>
		[SerializeField]
		private DropTable m_bonusChallengeReward = null;

		public DropTable BonusChallengeReward => m_bonusChallengeReward;

		/// <summary>
		/// Scene references for the floor's core scene, random and forcable layouts, the boss-only
		/// layout and lighting. The arrays stay null when not assigned.
		/// </summary>
		[SerializeField]
		private AssetReferenceSceneAsset m_floorCoreScene = null;
		
		[SerializeField]
		private AssetReferenceSceneAsset[] m_arRandomLayoutScenes = null;

		[SerializeField]
		private AssetReferenceSceneAsset[] m_arForcableLayoutScenes = null;

		[SerializeField]
		private AssetReferenceSceneAsset m_bossOnlyLayout = null;

		[SerializeField]
		private AssetReferenceSceneAsset[] m_arFloorLightingScenes = null;

		public AssetReferenceSceneAsset FloorCoreScene => m_floorCoreScene;

		public AssetReferenceSceneAsset[] arRandomLayoutScenes => m_arRandomLayoutScenes;

		public AssetReferenceSceneAsset[] arForcableLayoutScenes => m_arForcableLayoutScenes;

		public AssetReferenceSceneAsset BossOnlyLayout => m_bossOnlyLayout;

		public AssetReferenceSceneAsset[] arFloorLightingScenes => m_arFloorLightingScenes;

		/// <summary>
		/// Min(0) keeps the inspector from storing negative encounter amounts. Values set from code
		/// are not clamped.
		/// </summary>
		[SerializeField]
		[Min(0)]
		private int m_iGoalEncounterAmount;

		[SerializeField]
		[Min(0)]
		private int m_iShopEncounterAmount;

		[SerializeField]
		[Min(0)]
		private int m_iEventEncounterAmount;

		[SerializeField]
		[Min(0)]
		private int m_iChallengeEncounterAmount;

		public int iGoalEncounterAmount => m_iGoalEncounterAmount;

		public int iShopEncounterAmount => m_iShopEncounterAmount;

		public int iEventEncounterAmount => m_iEventEncounterAmount;

		public int iChallengeEncounterAmount => m_iChallengeEncounterAmount;

		/// <summary>
		/// Entry and exit lists are constructed with labels. The A, B and C lists use the
		/// parameterless constructor, so their label stays null.
		/// </summary>
		[SerializeField]
		private RoomDataLists m_entryRoomsList = new RoomDataLists("Entry Rooms");

		public RoomDataLists EntryRoomsList => m_entryRoomsList;

		[SerializeField]
		private RoomDataLists m_exitRoomsList = new RoomDataLists("Exit Rooms");

		public RoomDataLists ExitRoomsList => m_exitRoomsList;

		[SerializeField]
		private RoomDataLists m_roomsListA = new RoomDataLists();

		[SerializeField]
		private RoomDataLists m_roomsListB = new RoomDataLists();

		[SerializeField]
		private RoomDataLists m_roomsListC = new RoomDataLists();

		public RoomDataLists RoomsListA => m_roomsListA;

		public RoomDataLists RoomsListB => m_roomsListB;

		public RoomDataLists RoomsListC => m_roomsListC;

		/// <summary>
		/// Passing true selects the final schoolmate table; false selects the regular lost
		/// schoolmates table.
		/// </summary>
		public DropTable GetLostSchoolmateDropTable(bool _bFinalSchoolmate)
		{
			return _bFinalSchoolmate ? m_finalSchoolmateDropTable : m_lostSchoolmatesDropTable;
		}

		/// <summary>
		/// Filters the list passed in, not this asset's own room lists, into a new list in the same
		/// order. DeadEnd matches bHasGoalEncounter and Normal matches bHasGenericEncounter. An
		/// encounter type without a case adds nothing, and a null input list throws in the foreach.
		/// </summary>
		public List<DungeonRoomData> GetRoomsByEncounterType(List<DungeonRoomData> _liRoomData,
			DungeonRoom.DungeonEncounterType _eEncounterType)
		{
			List<DungeonRoomData> liDungeonRoomData = new List<DungeonRoomData>();

			foreach (DungeonRoomData dungeonRoomData in _liRoomData)
			{
				switch (_eEncounterType)
				{
					case DungeonRoom.DungeonEncounterType.Normal:
						if (dungeonRoomData.bHasGenericEncounter)
						{
							liDungeonRoomData.Add(dungeonRoomData);
						}

						break;
					case DungeonRoom.DungeonEncounterType.DeadEnd:
						if (dungeonRoomData.bHasGoalEncounter)
						{
							liDungeonRoomData.Add(dungeonRoomData);
						}

						break;
					case DungeonRoom.DungeonEncounterType.Event:
						if (dungeonRoomData.bHasEventEncounter)
						{
							liDungeonRoomData.Add(dungeonRoomData);
						}

						break;
					case DungeonRoom.DungeonEncounterType.Challenge:
						if (dungeonRoomData.bHasChallengeEncounter)
						{
							liDungeonRoomData.Add(dungeonRoomData);
						}

						break;
					case DungeonRoom.DungeonEncounterType.Shop:
						if (dungeonRoomData.bHasShopEncounter)
						{
							liDungeonRoomData.Add(dungeonRoomData);
						}

						break;
				}
			}

			return liDungeonRoomData;
		}

		/// <summary>
		/// Each entry pairs a gameplay stat with an integer amount; this class does not apply them.
		/// </summary>
		[SerializeField]
		private DungeonFloorStatData[] m_arModifyStatsOnEnter = null;
		public DungeonFloorStatData[] arModifyStatsOnEnter => m_arModifyStatsOnEnter;

		[SerializeField]
		private string m_strGUID;
		
		/// <summary>
		/// Serves IAssetGuidProvider. The setter lets external code assign the GUID and overwrite
		/// the stored value.
		/// </summary>
		public string strGuid
		{
			get => m_strGUID;
			set => m_strGUID = value;
		}
		
		/// <summary>
		/// Five flags, all false by default, that the generator can read to pause at each loading
		/// stage.
		/// </summary>
		public bool bPauseAfterLayout => m_bPauseAfterLayout;
		public bool bPauseAfterBlockOutLoaded => m_bPauseAfterBlockOutLoaded;
		public bool bPauseAfterStaticEnvironmentLoaded => m_bPauseAfterStaticEnvironmentLoaded;
		public bool bPauseAfterAudioScenesLoaded => m_bPauseAfterAudioScenesLoaded;
		public bool bPauseAfterStaticEncounterLoaded => m_bPauseAfterStaticEncounterLoaded;

		[SerializeField]
		private bool m_bPauseAfterLayout;
		[SerializeField] 
		private bool m_bPauseAfterBlockOutLoaded = false;
		[SerializeField]
		private bool m_bPauseAfterStaticEnvironmentLoaded = false;
		[SerializeField]
		private bool m_bPauseAfterAudioScenesLoaded;
		[SerializeField]
		private bool m_bPauseAfterStaticEncounterLoaded;
	}

	[Serializable]
	public class DungeonFloorStatData
	{
		[SerializeField]
		private GameplayStat_SO m_statSO = null;

		public GameplayStat_SO StatSO => m_statSO;

		[SerializeField]
		private int m_iModifyBy = 0;

		public int iModifyBy => m_iModifyBy;
	}

	[Serializable]
	public class RoomDataLists
	{
		[SerializeField]
		private string m_strRoomsLabel = null;

		[SerializeField]
		private int m_iGoalEncounter = 0;

		[SerializeField]
		private int m_iEventEncounter = 0;

		[SerializeField]
		private int m_iChallengeEncounter = 0;

		[SerializeField]
		private int m_iGenericEncounter = 0;

		[SerializeField]
		private int m_iShopEncounter = 0;

		[SerializeField]
		private List<DungeonRoomData> m_liRoomsList;

		public string strRoomsLabel => m_strRoomsLabel;

		public List<DungeonRoomData> liRoomsList => m_liRoomsList;

		/// <summary>
		/// True when at least one goal scene was counted, or when the room list is empty. So an
		/// empty list passes, while a non-empty list with no goal scenes fails. The next four
		/// validators follow the same rule for their own counters.
		/// </summary>
		private bool bValidateGoalEncounter => m_iGoalEncounter > 0 || m_liRoomsList.Count == 0;

		private bool bValidateEventEncounter => m_iEventEncounter > 0 || m_liRoomsList.Count == 0;

		private bool bValidateChallengeEncounter => m_iChallengeEncounter > 0 || m_liRoomsList.Count == 0;

		private bool bValidateGenericEncounter => m_iGenericEncounter > 0 || m_liRoomsList.Count == 0;

		private bool bValidateShopEncounter => m_iShopEncounter > 0 || m_liRoomsList.Count == 0;

		/// <summary>
		/// Both constructors create the room list, so the validators and GetEncounterTypeSum do not
		/// meet a null list on new instances.
		/// </summary>
		public RoomDataLists()
		{
			m_liRoomsList = new List<DungeonRoomData>();
		}

		public RoomDataLists(string _strLabel)
		{
			m_strRoomsLabel = _strLabel;
			m_liRoomsList = new List<DungeonRoomData>();
		}

		/// <summary>
		/// Resets all five counters, then adds design-scene counts, not room counts. Scenes count
		/// only when the room's matching flag is set. Example: two rooms with the goal flag and 2
		/// and 3 goal scenes give m_iGoalEncounter = 5. A third room with 4 goal scenes but the
		/// flag off adds 0. Returns nothing; the results are stored in the fields.
		/// </summary>
		public void GetEncounterTypeSum()
		{
			m_iGoalEncounter = 0;
			m_iEventEncounter = 0;
			m_iChallengeEncounter = 0;
			m_iGenericEncounter = 0;
			m_iShopEncounter = 0;

			foreach (var data in m_liRoomsList)
			{
				if (data.bHasGoalEncounter)
					m_iGoalEncounter += data.liGoalEncounterDesignScenes.Count;

				if (data.bHasEventEncounter)
					m_iEventEncounter += data.liEventEncounterDesignScenes.Count;

				if (data.bHasChallengeEncounter)
					m_iChallengeEncounter += data.liChallengeEncounterDesignScenes.Count;

				if (data.bHasGenericEncounter)
					m_iGenericEncounter += data.liGenericEncounterDesignScenes.Count;

				if (data.bHasShopEncounter)
					m_iShopEncounter += data.liShopEncounterDesignScenes.Count;
			}
		}
	}
}
