/*
 * Gives every seeded object in one room scene its own deterministic random seed. On Awake it
 * collects spawn sections, single entity spawners, interactables and encounters from its own scene
 * when their arrays are empty, and it stops the spawners and encounters from acting on their own.
 * On Start it draws four parent seeds from the dungeon seed in a fixed order, then gives each
 * collected object a child seed drawn from its category's parent. Spawn sections are also
 * registered with the generation manager to get their DungeonRoom. Because seeds follow draw
 * order, array order decides which object receives which seed.
 */
using LB_Utility.Unity;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using ELLEDEX.Interactables;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ELLEDEX.Encounter;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    public class DungeonRoomSeedInitializer : MonoBehaviour
    {
        [SerializeField]
        private DungeonRoomSpawnSection[] m_arSpawnSections;
        [SerializeField]
        private SingleEntitySpawner[] m_arSingleEntitySpawners;
        [SerializeField]
        private Interactable[] m_arInteractables;
        [SerializeField]
        private ELLEDEX.Encounter.Encounter[] m_arEncounter;

        /// <summary>
        /// There is one parent per category, so adding objects in one category does not shift the
        /// seeds of the others. All four are filled in Start.
        /// </summary>
        private RandomSeedData m_spawnSectionSeedParent;
        private RandomSeedData m_singleEntitySpawnerSeedParent;
        private RandomSeedData m_interactableSeedParent;
        private RandomSeedData m_encounterSeedParent;

        /// <summary>
        /// An array is refilled only when it is non-null and empty, so arrays filled in the
        /// inspector keep their contents. _bForceFetch replaces all four arrays regardless.
        /// </summary>
        public void FetchObjects(bool _bForceFetch = false)
        {
            if (bCanFetchSpawnSections || _bForceFetch) { this.FetchObjectsToInit(out this.m_arSpawnSections); }
            if (bCanFetchSingleEntitySpawner || _bForceFetch) { this.FetchObjectsToInit(out this.m_arSingleEntitySpawners); }
            if (bCanFetchInteractables || _bForceFetch) { this.FetchObjectsToInit(out this.m_arInteractables); }
            if (bCanFetchEncounter || _bForceFetch) { this.FetchObjectsToInit(out this.m_arEncounter); }
        }

        private void FetchObjectsToInit<T>(out T[] _array) where T : MonoBehaviour
        {
            // Objects are kept only if they are in this GameObject's scene, which matters when
            // several room scenes are loaded at once. GetSiblingIndex is the index under each
            // object's own parent, so objects under different parents are ordered by that local
            // index alone.
            List<T> fetchingToInit = FindObjectsOfType<T>().Where(x =>
            x.gameObject.scene == gameObject.scene).ToList();
            //Sorting the objects by sibling order as a sort of logic for determining when a spawner will call which seed.
            //Having it alphabetically would create errors when editing, which could lead to seed changes that would be hard to debug.
            //The only thing one has to do when editing and adding more spawners is to move them above always. 
            fetchingToInit.Sort((x, y) => x.transform.GetSiblingIndex().CompareTo(y.transform.GetSiblingIndex()));
            _array = fetchingToInit.ToArray();
        }

        /// <summary>
        /// All four checks follow the same rule: fetch only into an existing, empty array.
        /// </summary>
        private bool bCanFetchSpawnSections
        {
            get { return m_arSpawnSections != null && m_arSpawnSections.Length == 0; }
        }
        private bool bCanFetchSingleEntitySpawner
        {
            get { return m_arSingleEntitySpawners != null && m_arSingleEntitySpawners.Length == 0; }
        }
        private bool bCanFetchInteractables
        {
            get { return m_arInteractables != null && m_arInteractables.Length == 0; }
        }
        private bool bCanFetchEncounter
        {
            get { return m_arEncounter != null && m_arEncounter.Length == 0; }
        }



        /// <summary>
        /// Holds indices into m_arSingleEntitySpawners for spawners that were not set to spawn on
        /// start. These indices only match the right spawners while that array stays unchanged
        /// between Awake and Start.
        /// </summary>
        private List<int> m_liPureInitializationSES = new List<int>();

        /// <summary>
        /// Fetching must come first, since both disable steps loop over the fetched arrays.
        /// </summary>
        private void Awake()
        {
            FetchObjects();
            DisableSpawnOnStart();
            DisableEncounterInitialization();
        }

        /// <summary>
        /// Spawners that already do not spawn on start are only recorded by index; the rest have
        /// spawning on start switched off. Example: for spawners A (spawns on start), B (does not)
        /// and C (spawns on start), index 1 is recorded and A and C are disabled.
        /// </summary>
        private void DisableSpawnOnStart()
        {
            for (int i = 0; i < m_arSingleEntitySpawners.Length; i++)
            {
                SingleEntitySpawner singleES = m_arSingleEntitySpawners[i];
                if (singleES == null) continue;
                if (!singleES.bSpawnOnStart)
                {
                    m_liPureInitializationSES.Add(i);
                    continue;
                }
                m_arSingleEntitySpawners[i].DisableSpawnOnStart();
            }
        }

        private void DisableEncounterInitialization()
        {
            for (int i = 0; i < m_arEncounter.Length; i++)
            {
                if (m_arEncounter[i] == null) continue;
                m_arEncounter[i].DisableInitialization();
            }
        }

        /// <summary>
        /// Parent seeds are drawn from the shared dungeon random in this fixed order. Inserting or
        /// reordering a draw changes every later parent seed in this room. It also shifts whatever
        /// is drawn from the dungeon random afterwards.
        /// </summary>
        private void Start()
        {
            DebugWriter.AddDebugLine("\n----------INITIALIZING SEED PARENTS OF " + this.gameObject.name + " IN SCENE " + this.gameObject.scene.name + " ----------");

            m_spawnSectionSeedParent = CreateNewParentSeed();
            DebugWriter.AddDebugLine($"SEED-DUNGEON-ROOM-INITIALIZER: Init. the spawn section seed parent: {m_spawnSectionSeedParent.iSeed}/{m_spawnSectionSeedParent.strSeedVisual}");
            m_singleEntitySpawnerSeedParent = CreateNewParentSeed();
            DebugWriter.AddDebugLine($"SEED-DUNGEON-ROOM-INITIALIZER: Init. the single entity spawner seed parent: {m_singleEntitySpawnerSeedParent.iSeed}/{m_singleEntitySpawnerSeedParent.strSeedVisual}");
            m_interactableSeedParent = CreateNewParentSeed();
            DebugWriter.AddDebugLine($"SEED-DUNGEON-ROOM-INITIALIZER: Init. the interactable seed parent: {m_interactableSeedParent.iSeed}/{m_interactableSeedParent.strSeedVisual}");
            m_encounterSeedParent = CreateNewParentSeed();
            DebugWriter.AddDebugLine($"SEED-DUNGEON-ROOM-INITIALIZER: Init. the encounter seed parent: {m_encounterSeedParent.iSeed}/{m_encounterSeedParent.strSeedVisual}");

            DebugWriter.AddDebugLine("----------FINISHED INITIALIZING SEED PARENTS----------\n");

            // Each category draws only from its own parent, so the order of these four calls does
            // not change any seed value.
            RegisterSpawnSections();
            RegisterInteractables();
            RegisterSingleEntitySpawner();
            RegisterEncounter();
        }

        private void RegisterSpawnSections()
        {
            for (int i = 0; i < m_arSpawnSections.Length; i++)
            {
                // A null entry is skipped before any child seed is drawn, so it does not shift the
                // seeds of later entries.
                if (m_arSpawnSections[i] == null) continue;
                //The registering-method technically doesn't belong in the manager, since it is just a seed initializer and spawn sections are technically only part of the DungeonRoom Prefab
                //However, the DungeonRoom Prefab does not have any direct reference to any initializers of the seeds. 
                //It accesses them all over the manager, so I guess it makes sense to let all the initialize logic also happen here.
                DungeonRoom dungeonRoom = DungeonGenerationManager.Instance.TryRegisterSpawnSection(m_arSpawnSections[i]);
                m_arSpawnSections[i].InitializeSpawnSection(dungeonRoom, CreateNewChildSeed(m_spawnSectionSeedParent));
            }
        }

        private void RegisterSingleEntitySpawner()
        {
            for (int i = 0; i < m_arSingleEntitySpawners.Length; i++)
            {
                if (m_arSingleEntitySpawners[i] == null) continue;
                // True for spawners recorded in Awake as not spawning on start. The flag is passed
                // along with the seed.
                bool bIsPureInitialization = m_liPureInitializationSES.Contains(i);
                m_arSingleEntitySpawners[i].SetSeedData(CreateNewChildSeed(m_singleEntitySpawnerSeedParent), bIsPureInitialization);
            }
        }
        private void RegisterInteractables()
        {
            for (int i = 0; i < m_arInteractables.Length; i++)
            {
                if (m_arInteractables[i] == null) continue;
                m_arInteractables[i].SetSeedData(CreateNewChildSeed(m_interactableSeedParent));
            }
        }

        private void RegisterEncounter()
        {
            for (int i = 0; i < m_arEncounter.Length; i++)
            {
                if (m_arEncounter[i] == null) continue;
                m_arEncounter[i].SetSeedData(CreateNewChildSeed(m_encounterSeedParent));
            }
        }

        /// <summary>
        /// Takes the next value from the dungeon seed's RandomInstance and carries over its visual
        /// seed string, which the debug lines print.
        /// </summary>
        private RandomSeedData CreateNewParentSeed()
        {
            return new RandomSeedData(DungeonGenerationManager.DungeonSeedData.RandomInstance.Next(),
                DungeonGenerationManager.DungeonSeedData.strSeedVisual);
        }

        /// <summary>
        /// Takes the next value from the parent's RandomInstance, so the nth child of a parent gets
        /// the parent's nth draw. The child keeps the parent's visual seed string.
        /// </summary>
        private RandomSeedData CreateNewChildSeed(RandomSeedData _seedParent)
        {
            return new RandomSeedData(_seedParent.RandomInstance.Next(), _seedParent.strSeedVisual);
        }
    }
}
