namespace ELLEDEX.PlayerProgression.Conditions
{
    // Stand-in target for progression conditions: they read ProgressionSaveData, not the target.
    public class PlayerProgressionConditionMockClass
    {
    }
}
