/*
 * Serializable category holding one name, set by the constructor or the inspector, with no public
 * accessor.
 */
using System;
using UnityEngine;

namespace ELLEDEX.Shop
{
    [Serializable]
    public class ShopCategory
    {
        [SerializeField]
        private string m_strCategoryName;

        public ShopCategory()
        {
        }

        public ShopCategory(string _strCategoryName)
        {
            m_strCategoryName = _strCategoryName;
        }
    }
}
