/*
 * Unsigned change actions for a notification, numbered 1 to 11, with no member for zero.
 */
namespace Fsp.Interop
{
    public enum NotifyAction : uint
    {
        Added = 1,
        Removed = 2,
        Modified = 3,
        RenamedOldName = 4,
        RenamedNewName = 5,
        AddedStream = 6,
        RemovedStream = 7,
        ModifiedStream = 8,
        RemovedByDelete = 9,
        IdNotTunnelled = 10,
        TunnelledIdCollision = 11,
    }
}
