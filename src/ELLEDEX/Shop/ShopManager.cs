/*
 * Scene singleton tracking per-entity currency and the items each shop object still offers. A
 * purchase must come from a registered shop that offers that exact item; the item's OnPurchase
 * decides whether it is valid and, through the callback, the price is deducted and the item
 * removed. DestroyEmptyShopInstances then forgets destroyed shops and destroys shops with nothing
 * left.
 */
using System.Collections.Generic;
using ELLEDEX.Entities;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.Shop
{
    public class ShopManager : MonoBehaviourSingleton<ShopManager>
    {
        private readonly Dictionary<Entity, int> m_dictEntityCurrency = new Dictionary<Entity, int>();
        private readonly Dictionary<GameObject, List<ShopItemData>> m_dictShopInstances = new Dictionary<GameObject, List<ShopItemData>>();

        public int iGetCurrency(Entity _entity)
        {
            // Null or unknown entities read as zero currency.
            return _entity != null && m_dictEntityCurrency.TryGetValue(_entity, out int iCurrency) ? iCurrency : 0;
        }

        public void AddCurrency(Entity _entity, int _iAmount)
        {
            if (_entity != null)
            {
                // Amounts may be negative, since purchases pass the negated price: 10 plus -7
                // leaves 3, and nothing here keeps the balance from going below zero.
                m_dictEntityCurrency[_entity] = iGetCurrency(_entity) + _iAmount;
            }
        }

        public void RegisterShopInstance(GameObject _goShopInstance, List<ShopItemData> _liOfferedItems)
        {
            if (_goShopInstance != null)
            {
                // The list is copied, so purchases remove items from this copy and not from the
                // caller's list; a null list registers an empty shop, which the cleanup will
                // destroy.
                m_dictShopInstances[_goShopInstance] = new List<ShopItemData>(_liOfferedItems ?? new List<ShopItemData>());
            }
        }

        public bool bCanEntityPurchaseItem(Entity _entity, ShopItemData _item)
        {
            return _entity != null && _item != null && iGetCurrency(_entity) >= _item.iPrice;
        }

        public void PurchaseItem(GameObject _goShopInstance, ShopItemData _item, ShopCategory _category, Entity _entity)
        {
            if (_item?.ShopItem == null || _goShopInstance == null || !m_dictShopInstances.TryGetValue(_goShopInstance, out List<ShopItemData> liOfferedItems)
                || !liOfferedItems.Contains(_item))
            {
                return;
            }

            _item.ShopItem.OnPurchase(_item, _category, _entity, () =>
            {
                AddCurrency(_entity, -_item.iPrice);
                liOfferedItems.Remove(_item);
            });
        }

        public void DestroyEmptyShopInstances()
        {
            // Looping over a copy of the keys allows removal inside the loop; a destroyed
            // GameObject compares equal to null under Unity's overloaded ==, so its entry is
            // simply dropped.
            foreach (GameObject goShopInstance in new List<GameObject>(m_dictShopInstances.Keys))
            {
                if (goShopInstance == null)
                {
                    m_dictShopInstances.Remove(goShopInstance);
                }
                else if (m_dictShopInstances[goShopInstance].Count == 0)
                {
                    m_dictShopInstances.Remove(goShopInstance);
                    Destroy(goShopInstance);
                }
            }
        }
    }
}
