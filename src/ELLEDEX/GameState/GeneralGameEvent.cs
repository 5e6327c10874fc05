/*
 * Empty abstract base type; subclasses define all behaviour.
 */
namespace ELLEDEX.GameState
{
    public abstract class GeneralGameEvent
    {
    }
}
