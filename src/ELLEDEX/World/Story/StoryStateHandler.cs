/*
 * Holds one process-wide story sequence asset that any code can replace and read back.
 */
using UnityEngine;

namespace ELLEDEX.World.Story
{
    public static class StoryStateHandler
    {
        public static ScriptableObject ActiveStorySequence { get; private set; }

        public static void SetActiveStorySequence(ScriptableObject _storySequence)
        {
            ActiveStorySequence = _storySequence;
        }
    }
}
