using System;
using UnityEngine;

namespace ELLEDEX.Loca
{
    [Serializable]
    public class CustomLocalizedString
    {
        [SerializeField]
        private string m_strUnlocalizedText;

        public string strUnlocalizedText => m_strUnlocalizedText;

        public CustomLocalizedString()
        {
        }

        public CustomLocalizedString(string _strUnlocalizedText)
        {
            m_strUnlocalizedText = _strUnlocalizedText;
        }

        // No localisation tables in this port: the unlocalized text is the text.
        public string strGetLocalizedText()
        {
            return m_strUnlocalizedText;
        }
    }
}
