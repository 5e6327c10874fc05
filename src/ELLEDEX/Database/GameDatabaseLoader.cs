/*
 * Loads databases through Addressables, keeping one handle per database type in a static
 * dictionary so that repeated loads share it. Each LoadDatabase call attaches its own completion
 * callback. A failed load logs, releases and forgets the handle, so the next call starts a fresh
 * load. UnloadDatabase releases the shared handle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace ELLEDEX.Database
{
    public static class GameDatabaseLoader
    {
        private const string c_strDatabaseKeyPrefix = "Database_";

        private static readonly Dictionary<ScriptableObjectDatabaseType, AsyncOperationHandle<ScriptableObjectDatabase>> s_dictDatabaseHandles =
            new Dictionary<ScriptableObjectDatabaseType, AsyncOperationHandle<ScriptableObjectDatabase>>();

        private static string strGetDatabaseKey(ScriptableObjectDatabaseType _eType)
        {
            // For LostSchoolmates the key becomes "Database_LostSchoolmates".
            return c_strDatabaseKeyPrefix + _eType;
        }

        public static void LoadDatabase(ScriptableObjectDatabaseType _eType, Action<ScriptableObjectDatabase> _onDatabaseLoaded)
        {
            if (!s_dictDatabaseHandles.TryGetValue(_eType, out AsyncOperationHandle<ScriptableObjectDatabase> handle))
            {
                handle = Addressables.LoadAssetAsync<ScriptableObjectDatabase>(strGetDatabaseKey(_eType));
                s_dictDatabaseHandles[_eType] = handle;
            }

            // Addressables runs a Completed handler at once when the handle has already finished,
            // so callers that arrive after the load still get the result.
            handle.Completed += (_handle) =>
            {
                if (_handle.Status != AsyncOperationStatus.Succeeded || _handle.Result == null)
                {
                    Debug.LogError($"Failed to load the {_eType} database (key '{strGetDatabaseKey(_eType)}').");
                    // Every callback attached to the same failed handle runs this path; after the
                    // first one, the later ones find nothing to unload.
                    UnloadDatabase(_eType);
                    return;
                }

                _onDatabaseLoaded?.Invoke(_handle.Result);
            };
        }

        public static void UnloadDatabase(ScriptableObjectDatabaseType _eType)
        {
            // Does nothing for a type that was never loaded or was already unloaded.
            if (!s_dictDatabaseHandles.Remove(_eType, out AsyncOperationHandle<ScriptableObjectDatabase> handle))
            {
                return;
            }

            if (handle.IsValid())
            {
                Addressables.Release(handle);
            }
        }
    }
}
