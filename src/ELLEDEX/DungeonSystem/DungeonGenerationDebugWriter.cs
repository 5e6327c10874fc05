/*
 * Builds plain-text reports about dungeon generation for debugging. DebugCollectGenerationData
 * gathers floor, layout, seed, spells, artifacts, modifiers, coop state and a block per room into
 * a list and hands it to DebugWriter under a replace key. WriteEncounterData sends spawn
 * selections to DebugWriter and also buffers them in a static list. The two Log methods each write
 * their static list to a text file under persistentDataPath and then empty it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LB_Utility.Unity;
using ELLEDEX.Artifacts;
using ELLEDEX.DropFramework;
using ELLEDEX.Entities;
using ELLEDEX.EntityAbilities;
using ELLEDEX.GameState;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.TaskSystem;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    public static class DungeonGenerationDebugWriter
    {
        /// <summary>
        /// _bSuccessiveFloor only changes one report line. The seed is shown both in its visual
        /// string form and as its integer.
        /// </summary>
        public static void DebugCollectGenerationData(DungeonRoomRuntimeCollection _runtimeCollection,
            GameConstants.RandomSeedData _dungeonSeedData, bool _bSuccessiveFloor)
        {
            var liDebugEntries = new List<string>();
            var iSeedInInt = _dungeonSeedData.iSeed;
            var strSeedInString = _dungeonSeedData.strSeedVisual;

            liDebugEntries.Add("Generated floor is " + _runtimeCollection.m_strChosenFloor);
            liDebugEntries.Add("Generated layout is " + _runtimeCollection.m_strChosenLayout);
            liDebugEntries.Add(string.Format("Dungeon was generated with Seed {0} ({1}).", strSeedInString, iSeedInInt));
            liDebugEntries.Add(_bSuccessiveFloor ? "It was a successive floor." : "It was not a successive floor.");
            liDebugEntries.Add("The player has following spells unlocked: " + strGetUnlockedAbilities());
            liDebugEntries.Add("Following artifact have been blocked: " + strGetBlockedArtifacts());

            liDebugEntries.Add("Following modifiers were active: " + strGetActiveModifier());
            
            liDebugEntries.Add(string.Format("Playing Coop? {0}", GameStateManager.bPlayingCoop));

            GetGenerationInfo(_runtimeCollection, liDebugEntries);
            // The entries are passed with the DUNGEONSTART_REPLACE key and framed by the start and
            // end banner lines.
            DebugWriter.ReplaceByDebugList("DUNGEONSTART_REPLACE", liDebugEntries, "---------------GENERATION DATA START--------------------",
                "---------------GENERATION DATA END--------------------");
        }

        private static string strGetUnlockedAbilities()
        {
            // Null abilities map to null names, which string.Join writes as empty text, so the
            // separator count still matches the list.
            return string.Join(", ", Entities.PossessionSystem.PlayerEntityController.GetUnlockedAbilities().Select(x => x?.name));
        }
        
        private static string strGetBlockedArtifacts()
        {
            // The report labels the artifacts already held in ArtifactSpawner.s_liSpawnedArtifacts
            // as blocked.
            return string.Join(", ", ArtifactSpawner.s_liSpawnedArtifacts.Select(x => x?.name));
        }
        
        /// <summary>
        /// Nothing is listed unless s_bDungeonModifierActive is set. Names keep their trailing
        /// separator, so Variety plus Champion gives "Variety, Champion, ", and Final is appended
        /// last without one.
        /// </summary>
        private static string strGetActiveModifier()
        {
            var strResult = string.Empty;
            if (DungeonGenerationManager.s_bDungeonModifierActive) {
                if (DungeonGenerationManager.s_bVarietyModifierActive) {
                    strResult += "Variety, ";
                }

                if (DungeonGenerationManager.s_bVolumeModifierActive) {
                    strResult += "Volume, ";
                }
            
                if (DungeonGenerationManager.s_bChampionModifierActive) {
                    strResult += "Champion, ";
                }

                if (DungeonGenerationManager.s_bAllModifiersActive) {
                    strResult += "Final";
                }
            }

            return strResult;
        }

        /// <summary>
        /// Same data as strGetBlockedArtifacts, returned as a list of names instead of one joined
        /// string.
        /// </summary>
        public static List<string> GetBlockedArtifacts()
        {
            var result = new List<string>();
            foreach (var artifact in ArtifactSpawner.s_liSpawnedArtifacts)
            {
                result.Add(artifact?.name);
            }
            return result;
        }

        /// <summary>
        /// Adds one text block per runtime room entry: slot, room, encounter scene, prop scene,
        /// then the debug name of every selected entity across its spawn sections. The builder is
        /// reused and cleared at the top of each pass, and sections with no selected entities add
        /// nothing.
        /// </summary>
        private static void GetGenerationInfo(DungeonRoomRuntimeCollection _runtimeCollection, List<string> _liGenerationData)
        {
            var generationText = new StringBuilder();
            var liRuntimeData = _runtimeCollection.m_liRuntimeData;
            for (var i = 0; i < liRuntimeData.Count; i++)
            {
                generationText.Clear();
                AppendLineBreak(generationText);
                generationText.Append("SLOT: ");
                generationText.Append(liRuntimeData[i].m_slot.name);
                AppendLineBreak(generationText);
                generationText.Append("ROOM: ");
                generationText.Append(liRuntimeData[i].m_roomData.name);
                AppendLineBreak(generationText);
                generationText.Append("ENCOUNTER: ");
                generationText.Append(liRuntimeData[i].m_encounterSceneData.EncounterDesignScene.strSceneName);
                AppendLineBreak(generationText);
                generationText.Append("PROPSCENE: ");
                generationText.Append(liRuntimeData[i].m_encounterSceneData.EnvironmentProps.strSceneName);
                AppendLineBreak(generationText);
                generationText.Append(
                    "Following entities were selected to be spawned: \n");
                foreach (var spawnSection in liRuntimeData[i].m_liSpawnSections)
                {
                    var liSelectedEntities = spawnSection.liSelectedEntities;
                    if (liSelectedEntities.Count == 0)
                    {
                        continue;
                    }

                    foreach (var dataSheet in liSelectedEntities)
                    {
                        AppendLineBreak(generationText);
                        generationText.Append(dataSheet.strDebugName);
                    }
                }
                AppendLineBreak(generationText);
                generationText.Append("-------------------------------------------------------------");

                _liGenerationData.Add(generationText.ToString());
            }
        }

        private static void AppendLineBreak(StringBuilder _stringBuilder)
        {
            _stringBuilder.Append("\n");
        }
        
        /// <summary>
        /// These static buffers outlive a single dungeon and grow until the matching Log method
        /// flushes them. s_liSpawnSectionOrder is public and is emptied only by
        /// LogSpawnSectionOrder; its entries come from callers.
        /// </summary>
        static List<string> s_liEncounterSpawns = new List<string>();
        public static List<string> s_liSpawnSectionOrder = new List<string>();
        /// <summary>
        /// Each line goes both to DebugWriter and to the encounter buffer, so LogEncounterData can
        /// later write the same text to its own file.
        /// </summary>
        public static void WriteEncounterData(DungeonRoom _dungeonRoom, DungeonRoomSpawnSection _spawnSection, List<SpawnSectionSpawnData> _liSpawnSectionData)
        {
            DebugWriter.AddDebugLine("\n SPAWN SECTION: " + _spawnSection.name + " of ROOM: " + _dungeonRoom.strDungeonRoomName);
            s_liEncounterSpawns.Add("\n SPAWN SECTION: " + _spawnSection.name + " of ROOM: " + _dungeonRoom.strDungeonRoomName);
            for(int i = 0; i < _liSpawnSectionData.Count; i++){
                DebugWriter.AddDebugLine(string.Format("Selected entity of index {0} is {1}", i, _liSpawnSectionData[i].m_dataSheet.strDebugName));
                s_liEncounterSpawns.Add(string.Format("Selected entity of index {0} is {1}", i, _liSpawnSectionData[i].m_dataSheet.strDebugName));
            }
            DebugWriter.AddDebugLine("\n");
            s_liEncounterSpawns.Add("\n");
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder exists, and WriteAllLines overwrites the
        /// previous file. The buffer is cleared only after the write succeeds, because an exception
        /// would skip the Clear.
        /// </summary>
        public static void LogEncounterData()
        {
            var saveFolder = Application.persistentDataPath + "/GenerationData/EncounterData/";

            Directory.CreateDirectory(saveFolder);
            File.WriteAllLines(saveFolder + "EncounterData.txt", s_liEncounterSpawns);
            s_liEncounterSpawns.Clear();
        }

        /// <summary>
        /// Mirrors LogEncounterData for the spawn-section order list, with its own folder and file.
        /// </summary>
        public static void LogSpawnSectionOrder()
        {
            var saveFolder = Application.persistentDataPath + "/GenerationData/SpawnSectionOrder/";
            
            Directory.CreateDirectory(saveFolder);
            File.WriteAllLines(saveFolder + "SpawnSectionOrder.txt", s_liSpawnSectionOrder);
            s_liSpawnSectionOrder.Clear();
        }
    }
}
