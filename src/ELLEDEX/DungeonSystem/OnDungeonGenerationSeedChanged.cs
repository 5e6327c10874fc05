/*
 * Game event carrying the new generation seed, both as an int and as its display string, together
 * with the sender.
 */
using ELLEDEX.GameState;
using UnityEngine;

namespace ELLEDEX.DungeonSystem
{
    public class OnDungeonGenerationSeedChanged : GeneralGameEvent
    {
        public GameObject m_goSender;
        public int m_iSeed;
        public string m_strSeedVisual;

        public OnDungeonGenerationSeedChanged(GameObject _goSender, int _iSeed, string _strSeedVisual)
        {
            m_goSender = _goSender;
            m_iSeed = _iSeed;
            m_strSeedVisual = _strSeedVisual;
        }
    }
}
