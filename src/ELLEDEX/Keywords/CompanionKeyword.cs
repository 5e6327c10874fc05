/*
 * An empty abstract keyword base and one empty concrete subtype.
 */
namespace ELLEDEX.Keywords
{
    public abstract class EntityKeyword
    {
    }

    public class CompanionKeyword : EntityKeyword
    {
    }
}
