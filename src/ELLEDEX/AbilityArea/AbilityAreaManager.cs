/*
 * Keeps ability-area objects paired with the entity that owns them, and on request destroys and
 * forgets all areas of one owner.
 */
using System.Collections.Generic;
using ELLEDEX.Entities;
using LB_Utility.Singletons;
using UnityEngine;

namespace ELLEDEX.AbilityArea
{
    public class AbilityAreaManager : MonoBehaviourSingleton<AbilityAreaManager>
    {
        private List<(Entity, GameObject)> m_liAbilityAreas = new List<(Entity, GameObject)>();

        public List<(Entity, GameObject)> liAbilityAreas => m_liAbilityAreas;

        public void RegisterAbilityArea(Entity _owner, GameObject _goAbilityArea)
        {
            m_liAbilityAreas.Add((_owner, _goAbilityArea));
        }

        public void StopAbilityAreasOfOwner(Entity _owner)
        {
            // Walks backwards so that RemoveAt does not shift entries the loop has yet to visit.
            for (int i = m_liAbilityAreas.Count - 1; i >= 0; i--)
            {
                (Entity owner, GameObject goAbilityArea) = m_liAbilityAreas[i];

                // Skips live areas of other owners. An entry whose object is already destroyed
                // fails the Unity null check, so it is dropped whatever its owner.
                if (owner != _owner && goAbilityArea != null)
                {
                    continue;
                }

                if (goAbilityArea != null)
                {
                    Destroy(goAbilityArea);
                }

                m_liAbilityAreas.RemoveAt(i);
            }
        }
    }
}
