/*
 * Holds a storage item's state, which is Alive until it is set otherwise.
 */
namespace Welletec.Pilot.DataClasses
{
    public class StateInfo
    {
        public ObjectState State { get; set; }
    }
}
