namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    public enum DeleteMode
    {
        /// <summary>
        /// The item leaves its folder, and may still be restored.
        /// </summary>
        Reference,

        /// <summary>
        /// The item's file or folder is removed from disk.
        /// </summary>
        Content
    }
}
