/*
 * Base shop item whose purchase only checks ShopManager's affordability test before running the
 * callback, which is where ShopManager deducts the price and removes the item.
 */
using ELLEDEX.Entities;
using UnityEngine;

namespace ELLEDEX.Shop
{
    public abstract class GenericShopItem : ScriptableObject
    {
        public virtual void OnPurchase(ShopItemData _shopItemBase, ShopCategory _shopCategory, Entity _entity, System.Action _OnValidPurchaseCallback)
        {
            if (ShopManager.Instance == null || !ShopManager.Instance.bCanEntityPurchaseItem(_entity, _shopItemBase))
            {
                return;
            }

            _OnValidPurchaseCallback?.Invoke();
        }
    }
}
