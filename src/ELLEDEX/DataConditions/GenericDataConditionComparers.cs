/*
 * Compares a bool against a True/False selector: bCompare(false, False) gives true, and
 * bCompare(true, False) gives false.
 */
namespace ELLEDEX.DataConditions
{
    public class GenericDataConditionComparers
    {
        public enum IsComparer
        {
            True,
            False
        }

        public static bool bCompare(bool _bValue, IsComparer _eComparer)
        {
            return _bValue == (_eComparer == IsComparer.True);
        }
    }
}
