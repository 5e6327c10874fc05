/*
 * Serializable GUID holder typed by the asset class it refers to. The default constructor stores
 * an empty string rather than null.
 */
using System;
using UnityEngine;

namespace ELLEDEX.Database
{
    [Serializable]
    public class ScriptableObjectDatabaseEntryReference<T> where T : ScriptableObject
    {
        [SerializeField]
        private string m_strGuid;

        public string strGuid => m_strGuid;

        public ScriptableObjectDatabaseEntryReference()
        {
            m_strGuid = string.Empty;
        }

        public ScriptableObjectDatabaseEntryReference(string _strGuid)
        {
            m_strGuid = _strGuid;
        }
    }
}
