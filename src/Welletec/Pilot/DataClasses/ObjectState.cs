/*
 * Whether a storage object is alive or deleted; Alive is the default.
 */
namespace Welletec.Pilot.DataClasses
{
    public enum ObjectState
    {
        Alive,
        Deleted
    }
}
