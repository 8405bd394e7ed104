namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    public enum PrioritizedQueueAction
    {
        /// <summary>
        /// Work of the virtual drive's service.
        /// </summary>
        Service
    }
}
