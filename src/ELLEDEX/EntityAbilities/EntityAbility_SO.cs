/*
 * Empty ScriptableObject type; the attribute adds an editor menu entry that creates such assets.
 */
using UnityEngine;

namespace ELLEDEX.EntityAbilities
{
    [CreateAssetMenu(fileName = "EntityAbility_", menuName = "Entities/Entity Ability")]
    public class EntityAbility_SO : ScriptableObject
    {
    }
}
