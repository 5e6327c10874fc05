/*
 * Rolls an entity type's drops ahead of time and stores them under the pair of data sheet and
 * seed. SpawnPredeterminedDrops later spawns them as named objects for an entity.
 * TryPredetermineDrops draws from the seed's Random only once per key, and spawning removes the
 * stored list, so the rolled drops spawn once. Spawned objects go into a static list that
 * DespawnAllDropObjects destroys and empties.
 */
using System.Collections.Generic;
using ELLEDEX.Entities;
using ELLEDEX.GameConstants;
using LB_Utility.Singletons;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ELLEDEX.DropFramework
{
    public class DropManager : MonoBehaviourSingleton<DropManager>
    {
        public const string c_strExperienceDropName = "Experience";
        public const string c_strCurrencyDropName = "Currency";

        /// <summary>
        /// Static, so every spawned drop is tracked across scenes until DespawnAllDropObjects
        /// clears them.
        /// </summary>
        private static List<GameObject> s_liDropObjects = new List<GameObject>();

        private Dictionary<(EntityDataSheet, int), List<string>> m_dictPredeterminedDrops = new Dictionary<(EntityDataSheet, int), List<string>>();

        public void TryPredetermineDrops(EntityDataSheet _dataSheet, RandomSeedData _seedData)
        {
            // A key that was already rolled is not rolled again, so the Random is not advanced a
            // second time and the first result stands.
            if (_dataSheet == null || _seedData == null || m_dictPredeterminedDrops.ContainsKey((_dataSheet, _seedData.iSeed)))
            {
                return;
            }

            // A sheet without a drop table stores an empty list, which still marks the key as
            // rolled.
            List<string> liDrops = _dataSheet.DropTable != null ? _dataSheet.DropTable.RollDrops(_seedData.RandomInstance) : new List<string>();
            m_dictPredeterminedDrops.Add((_dataSheet, _seedData.iSeed), liDrops);
        }

        public bool bTryGetPredeterminedDrops(EntityDataSheet _dataSheet, RandomSeedData _seedData, out List<string> _liDrops)
        {
            _liDrops = null;
            return _dataSheet != null && _seedData != null && m_dictPredeterminedDrops.TryGetValue((_dataSheet, _seedData.iSeed), out _liDrops);
        }

        public void SpawnPredeterminedDrops(Entity _entity)
        {
            EntityDataSheet dataSheetInstance = _entity.DataSheetInstance;

            // Experience is spawned from the instance sheet, whether or not a stored entry exists.
            // For 5 points the object is named "Drop_Experience x5".
            if (dataSheetInstance != null && dataSheetInstance.bAllowExperienceDrop && dataSheetInstance.iExperienceDrop > 0)
            {
                SpawnDropObject($"{c_strExperienceDropName} x{dataSheetInstance.iExperienceDrop}", _entity.transform.position, _entity.gameObject.scene);
            }

            // Looks up by DataSheet, not DataSheetInstance, to match the key used when rolling.
            if (!bTryGetPredeterminedDrops(_entity.DataSheet, _entity.SeedData, out List<string> liDrops))
            {
                return;
            }

            // Removing the entry before spawning means a second call for the same sheet and seed
            // spawns only experience.
            m_dictPredeterminedDrops.Remove((_entity.DataSheet, _entity.SeedData.iSeed));

            foreach (string strDrop in liDrops)
            {
                SpawnDropObject(strDrop, _entity.transform.position, _entity.gameObject.scene);
            }
        }

        public GameObject SpawnDropObject(string _strDropName, Vector3 _v3Position, Scene _scene)
        {
            // The object is named "Drop_" plus the drop name, for example "Drop_Currency".
            GameObject goDrop = EntityManager.CreateGameObjectInScene($"Drop_{_strDropName}", _scene);
            goDrop.transform.position = _v3Position;
            s_liDropObjects.Add(goDrop);
            return goDrop;
        }

        public void ResetPredeterminedDrops()
        {
            m_dictPredeterminedDrops.Clear();
        }

        public static void DespawnAllDropObjects()
        {
            foreach (GameObject goDrop in s_liDropObjects)
            {
                if (goDrop != null)
                {
                    Destroy(goDrop);
                }
            }

            s_liDropObjects.Clear();
        }
    }
}
