/*
 * Holds a serialized list of ScriptableObjects that carry GUIDs, and finds them by GUID, either
 * one at a time by linear search or all at once as a dictionary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ELLEDEX.Database
{
    public class ScriptableObjectDatabase : ScriptableObject
    {
        [SerializeField]
        private List<ScriptableObject> m_liScriptableObjects = new List<ScriptableObject>();

        public void AddScriptableObject(ScriptableObject _scriptableObject)
        {
            // Rejects objects without a GUID and the same object twice. Two distinct objects that
            // share a GUID can both be added.
            if (_scriptableObject is IAssetGuidProvider && !m_liScriptableObjects.Contains(_scriptableObject))
            {
                m_liScriptableObjects.Add(_scriptableObject);
            }
        }

        public Dictionary<string, ScriptableObject> GetGuidDictionary()
        {
            var dictGuidToScriptableObject = new Dictionary<string, ScriptableObject>();

            foreach (ScriptableObject scriptableObject in m_liScriptableObjects)
            {
                string strGuid = (scriptableObject as IAssetGuidProvider)?.strGuid;

                // Entries with an empty GUID, or a GUID already seen, are logged and left out. For
                // a duplicate, the first entry in list order is kept.
                if (string.IsNullOrEmpty(strGuid) || !dictGuidToScriptableObject.TryAdd(strGuid, scriptableObject))
                {
                    Debug.LogError($"Database {name}: entry {scriptableObject?.name} has no GUID or a duplicate GUID '{strGuid}'.");
                }
            }

            return dictGuidToScriptableObject;
        }

        public T GetScriptableObject<T>(string _strGuid) where T : ScriptableObject
        {
            foreach (ScriptableObject scriptableObject in m_liScriptableObjects)
            {
                if (scriptableObject is IAssetGuidProvider guidProvider && guidProvider.strGuid == _strGuid)
                {
                    // Returns the first GUID match. If that match is not a T, the result is null
                    // even when a later entry would fit.
                    return scriptableObject as T;
                }
            }

            return null;
        }
    }
}
