/*
 * Four ordered values; DaytimeManager cycles through them by their integer order.
 */
namespace ELLEDEX.Environment
{
    public enum Daytime
    {
        Morning,
        Noon,
        Evening,
        Night
    }
}
