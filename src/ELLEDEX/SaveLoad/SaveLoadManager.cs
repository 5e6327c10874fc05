/*
 * Keeps all progression as one JSON object in memory, keyed by string, and writes that object to a
 * file under the persistent data path. Values are converted with options that, like Unity's
 * serializer, save fields rather than properties. Loading parses the file and copies milestones,
 * rescued schoolmates and the rune tray seed into ProgressionSaveData's statics. Saving copies
 * those statics and any running dungeon run back into the object before it writes the file. A
 * saved run can later be restored into the seed, daytime, artifact and generation statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using ELLEDEX.Artifacts;
using ELLEDEX.DungeonSystem;
using ELLEDEX.DungeonSystem.DungeonGeneration;
using ELLEDEX.Environment;
using ELLEDEX.GameConstants;
using ELLEDEX.PlayerProgression;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.SaveLoad
{
    public class SaveLoadManager : MonoBehaviourSingleton<SaveLoadManager>
    {
        private const string c_strProgressionFileName = "ProgressionData.json";
        private const string c_strDungeonRunSaveDataKey = "DungeonRunSaveData";
        private const string c_strUnlockedMilestonesKey = "UnlockedMilestones";
        private const string c_strRescuedSchoolmatesKey = "RescuedSchoolmates";
        private const string c_strRuneTraySeedKey = "RuneTraySeed";

        // As Unity's serializer: public and [SerializeField] fields are saved, properties are not.
        private static readonly JsonSerializerOptions s_jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UseSerializedFields } }
        };

        /// <summary>
        /// SaveProgressionData and DeleteProgressionKey change only this object; the file changes
        /// only in SaveProgressionToStorage.
        /// </summary>
        private JsonObject m_progressionData = new JsonObject();
        private bool m_bAutoSaveOnApplicationQuit = true;

        private static string strProgressionFilePath => Path.Combine(Application.persistentDataPath, c_strProgressionFileName);

        protected override void Awake()
        {
            base.Awake();
            LoadProgressionFromStorage();
        }

        private void OnApplicationQuit()
        {
            if (m_bAutoSaveOnApplicationQuit)
            {
                // Quitting saves with no callback unless DisableOnApplicationQuitAutoSave was
                // called; nothing shown turns the autosave back on.
                SaveProgressionToStorage(null, false);
            }
        }

        public void DisableOnApplicationQuitAutoSave()
        {
            m_bAutoSaveOnApplicationQuit = false;
        }

        public void SaveProgressionData<T>(string _strKey, T _value)
        {
            // The value is converted to a node at once, so later changes to _value are stored only
            // when this is called again.
            m_progressionData[_strKey] = JsonSerializer.SerializeToNode(_value, s_jsonOptions);
        }

        public T LoadProgressionDataWithKey<T>(string _strKey, T _defaultValue)
        {
            // A missing key or a JSON null gives the default. A value that fails to deserialize is
            // logged and also gives the default.
            if (!m_progressionData.TryGetPropertyValue(_strKey, out JsonNode node) || node == null)
            {
                return _defaultValue;
            }

            try
            {
                return node.Deserialize<T>(s_jsonOptions);
            }
            catch (JsonException e)
            {
                Debug.LogException(e);
                return _defaultValue;
            }
        }

        public void DeleteProgressionKey(string _strKey)
        {
            m_progressionData.Remove(_strKey);
        }

        // The running dungeon is saved with the progression, so the run can be resumed.
        public void SaveProgressionToStorage(Action _onFinished, bool _bKeepBackup)
        {
            // When no run is active, this key is not touched, so a run stored under it earlier is
            // written again unchanged.
            if (DungeonGenerationManager.s_dungeonRunSaveData != null)
            {
                SaveProgressionData(c_strDungeonRunSaveDataKey, DungeonGenerationManager.s_dungeonRunSaveData);
            }

            SaveProgressionData(c_strUnlockedMilestonesKey, ProgressionSaveData.s_hashUnlockedMilestones);
            SaveProgressionData(c_strRescuedSchoolmatesKey, ProgressionSaveData.s_hashRescuedSchoolmates);
            SaveProgressionData(c_strRuneTraySeedKey, ProgressionSaveData.GetRuneTraySeed());

            Directory.CreateDirectory(Application.persistentDataPath);
            // The whole object is written, including keys read from the file that nothing has
            // changed since.
            File.WriteAllText(strProgressionFilePath, m_progressionData.ToJsonString(s_jsonOptions));
            // The callback runs synchronously after the write; an exception from the write means
            // it is never called.
            _onFinished?.Invoke();
        }

        public void LoadProgressionFromStorage()
        {
            // When no file exists, the store is empty but the ProgressionSaveData statics keep
            // their current values, because the return comes before they are assigned.
            m_progressionData = new JsonObject();

            if (!File.Exists(strProgressionFilePath))
            {
                return;
            }

            try
            {
                // JSON that parses but is not an object, such as an array, also leaves an empty
                // store.
                m_progressionData = JsonNode.Parse(File.ReadAllText(strProgressionFilePath)) as JsonObject ?? new JsonObject();
            }
            catch (JsonException e)
            {
                Debug.LogException(e);
                // The next save would overwrite the damaged file: its progress is kept beside it.
                File.Copy(strProgressionFilePath, strProgressionFilePath + ".damaged", true);
            }

            // After a parse failure these keys are missing, so the statics become empty sets and
            // an empty rune tray seed.
            ProgressionSaveData.s_hashUnlockedMilestones = LoadProgressionDataWithKey(c_strUnlockedMilestonesKey, new HashSet<string>());
            ProgressionSaveData.s_hashRescuedSchoolmates = LoadProgressionDataWithKey(c_strRescuedSchoolmatesKey, new HashSet<string>());
            ProgressionSaveData.SetRuneTraySeed(LoadProgressionDataWithKey(c_strRuneTraySeedKey, string.Empty));
        }

        // Continues a saved dungeon run: the next dungeon entry loads its floor with its seed.
        public bool bTryResumeDungeonRun()
        {
            // A null default makes a missing or unreadable run fall into the false branch below.
            DungeonRunSaveData dungeonRunSaveData = LoadProgressionDataWithKey<DungeonRunSaveData>(c_strDungeonRunSaveDataKey, null);

            // If the floor core scene cannot be loaded, false is returned before any static is
            // changed.
            if (dungeonRunSaveData == null || !dungeonRunSaveData.bTryLoadFloorCoreScene())
            {
                return false;
            }

            RandomSeedManager.Instance.SetCurrentSeed(dungeonRunSaveData.strSeedVisual);
            DaytimeManager.s_eActiveDaytime = dungeonRunSaveData.eDaytime;
            ArtifactSpawner.s_liSpawnedArtifacts = dungeonRunSaveData.GetBlockedArtifacts();
            DungeonGenerationManager.AssignLoadedDungeonRunSaveData(dungeonRunSaveData);
            return true;
        }

        /// <summary>
        /// Replaces the member list of every object contract with its instance fields that are
        /// public or marked SerializeField, leaving out those marked NonSerialized. Properties are
        /// never saved.
        /// </summary>
        private static void UseSerializedFields(JsonTypeInfo _typeInfo)
        {
            if (_typeInfo.Kind != JsonTypeInfoKind.Object)
            {
                return;
            }

            // Without clearing, the default properties would be written next to the fields.
            _typeInfo.Properties.Clear();

            foreach (FieldInfo field in _typeInfo.Type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField))))
                {
                    continue;
                }

                // The JSON name is the field name itself, so a field m_strSeed is stored as
                // "m_strSeed".
                JsonPropertyInfo property = _typeInfo.CreateJsonPropertyInfo(field.FieldType, field.Name);
                property.Get = field.GetValue;
                property.Set = field.SetValue;
                _typeInfo.Properties.Add(property);
            }
        }
    }
}
