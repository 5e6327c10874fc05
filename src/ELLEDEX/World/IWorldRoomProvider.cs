/*
 * Any implementer hands out a WorldRoom through a read-only Room property.
 */
namespace ELLEDEX.World
{
    public interface IWorldRoomProvider
    {
        WorldRoom Room { get; }
    }
}
