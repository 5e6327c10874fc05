/*
 * A shop item asset that, once the shop manager allows the buying entity to purchase it, toggles
 * one dungeon modifier on the difficulty handler and then reports the valid purchase through the
 * caller's callback.
 */
using ELLEDEX.Entities;
using ELLEDEX.Shop;
using UnityEngine;

namespace ELLEDEX.DungeonSystem.DungeonGeneration
{
    [CreateAssetMenu(fileName = "DungeonModifierShopItem_MODIFIER_ONOROFF", menuName = "Shop/GenericShopItems/Dungeon Modifier")]
    public class DungeonModifierShopItem : GenericShopItem
    {
        [SerializeField]
        private DungeonModifier m_eModifier;

        public override void OnPurchase(ShopItemData _shopItemBase, ShopCategory _shopCategory, Entity _entity, System.Action _OnValidPurchaseCallback)
        {
            //If an external system needs to know if the purchase was successful
            if (!ShopManager.Instance.bCanEntityPurchaseItem(_entity, _shopItemBase))
            {
                return;
            }

            // The toggle's result is not checked, so the callback below runs whenever the purchase
            // check has passed.
            DungeonDifficultyHandler.Instance.bToggleModifier(m_eModifier);

            _OnValidPurchaseCallback?.Invoke();
        }
    }
}
