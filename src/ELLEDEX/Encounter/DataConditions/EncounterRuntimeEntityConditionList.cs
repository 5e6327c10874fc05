/*
 * Holds a static pool of entity data sheets shared by every user; DisposeStatics sets it back to
 * null.
 */
using System.Collections.Generic;
using ELLEDEX.Entities;

namespace ELLEDEX.Encounter.DataConditions
{
    public class EncounterRuntimeEntityConditionList
    {
        public static List<EntityDataSheet> m_liRuntimePool;

        public static void DisposeStatics()
        {
            m_liRuntimePool = null;
        }
    }
}
