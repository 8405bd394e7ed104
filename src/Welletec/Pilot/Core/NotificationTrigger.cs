namespace Welletec.Pilot.Core
{
    /// <summary>
    /// Where a change came from: the virtual drive or the storage.
    /// </summary>
    public enum NotificationTrigger
    {
        FileSystem,
        Storage
    }
}
