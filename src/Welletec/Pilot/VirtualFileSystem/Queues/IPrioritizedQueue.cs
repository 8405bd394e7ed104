using System;

namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    public interface IPrioritizedQueue
    {
        /// <summary>
        /// The managed id of the queue's thread.
        /// </summary>
        int ThreadId { get; }

        /// <summary>
        /// Runs the action on the queue's thread and waits for it.
        /// </summary>
        void Invoke(Action action, PrioritizedQueueAction priority);
    }
}
