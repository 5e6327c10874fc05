/*
 * Serializable pairing of a shop item asset with an integer price. ShopManager matches these by
 * reference, so a purchase must pass the exact instance that was registered.
 */
using System;
using UnityEngine;

namespace ELLEDEX.Shop
{
    [Serializable]
    public class ShopItemData
    {
        [SerializeField]
        private GenericShopItem m_shopItem;
        [SerializeField]
        private int m_iPrice;

        public GenericShopItem ShopItem => m_shopItem;
        public int iPrice => m_iPrice;

        public ShopItemData()
        {
        }

        public ShopItemData(GenericShopItem _shopItem, int _iPrice)
        {
            m_shopItem = _shopItem;
            m_iPrice = _iPrice;
        }
    }
}
