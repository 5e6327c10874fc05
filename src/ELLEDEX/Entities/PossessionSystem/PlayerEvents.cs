/*
 * Event payloads for player controller notifications. The pause-menu event carries the toggling
 * controller and the new menu state, which is open when true.
 */
namespace ELLEDEX.Entities.PossessionSystem
{
    public class PlayerEvent
    {
        public PlayerEntityController m_playerSender;

        public PlayerEvent(PlayerEntityController _playerSender)
        {
            m_playerSender = _playerSender;
        }
    }

    public class PlayerTogglePauseMenuEvent : PlayerEvent
    {
        public bool m_bPaused;

        public PlayerTogglePauseMenuEvent(PlayerEntityController _playerSender, bool _bPaused) : base(_playerSender)
        {
            m_bPaused = _bPaused;
        }
    }
}
