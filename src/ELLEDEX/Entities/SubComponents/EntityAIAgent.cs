/*
 * Unity component whose only state is one public flag, true by default.
 */
using UnityEngine;

namespace ELLEDEX.Entities.SubComponents
{
    public class EntityAIAgent : MonoBehaviour
    {
        public bool m_bLocalAIEnabled = true;
    }
}
