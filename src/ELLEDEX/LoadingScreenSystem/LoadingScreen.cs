/*
 * Static flags recording the requested loading screen state; each request sets all of them
 * immediately, with no in-between state. A fade-out also clears the black-screen flag, and the
 * stored transition is always the last one requested.
 */
namespace ELLEDEX.LoadingScreenSystem
{
    // Loading screen state without UI: covered (faded in) or not, and by which transition.
    public static class LoadingScreen
    {
        public static bool bFadedIn { get; private set; }
        public static bool bBlackScreen { get; private set; }
        public static TransitionType eActiveTransition { get; private set; }

        public static void RequestFadeIn(TransitionType _eTransition, bool _bBlackScreen, float _fDelay)
        {
            bFadedIn = true;
            bBlackScreen = _bBlackScreen;
            eActiveTransition = _eTransition;
        }

        public static void RequestFadeOut(TransitionType _eTransition)
        {
            bFadedIn = false;
            bBlackScreen = false;
            eActiveTransition = _eTransition;
        }
    }
}
