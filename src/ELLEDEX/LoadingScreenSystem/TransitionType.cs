/*
 * Transition styles that LoadingScreen stores as the active transition.
 */
namespace ELLEDEX.LoadingScreenSystem
{
    public enum TransitionType
    {
        BLACK,
        FIFTY,
        OLD_TV
    }
}
