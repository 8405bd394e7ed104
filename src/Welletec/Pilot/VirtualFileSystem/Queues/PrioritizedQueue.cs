/*
 * Runs actions one at a time on a single background thread and blocks each caller until its own
 * action has finished. Invoke wraps the action so it records any exception and signals a per-call
 * event, adds the wrapper to a blocking collection that Processing drains in arrival order, then
 * waits on the event and rethrows what was recorded.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Welletec.Pilot.VirtualFileSystem.Queues
{
    /// <summary>
    /// One background thread that runs the queued actions in turn.
    /// </summary>
    public class PrioritizedQueue : IPrioritizedQueue, IDisposable
    {
        private readonly BlockingCollection<Action> _actions = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public PrioritizedQueue()
        {
            _thread = new Thread(Processing) { IsBackground = true, Name = "Prioritized queue" };
            _thread.Start();
        }

        public int ThreadId => _thread.ManagedThreadId;

        /// <summary>
        /// Called on the queue's thread, the action runs at once. An exception of the action is
        /// thrown to the caller.
        /// </summary>
        public void Invoke(Action action, PrioritizedQueueAction priority)
        {
            // On the queue thread a queued action could never run, because this thread would be
            // stuck in Wait, so it runs inline.
            if (Thread.CurrentThread == _thread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                _actions.Add(() =>
                    {
                        try
                        {
                            action();
                        }
                        catch (Exception ex)
                        {
                            // Caught so the exception reaches the caller with its original stack
                            // trace instead of escaping Processing on the background thread.
                            error = ExceptionDispatchInfo.Capture(ex);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                done.Wait();
            }
            error?.Throw();
        }

        public void Dispose()
        {
            // Processing ends once the actions already queued have run; an Invoke made after this
            // fails in Add with InvalidOperationException.
            _actions.CompleteAdding();
        }

        private void Processing()
        {
            foreach (var action in _actions.GetConsumingEnumerable())
            {
                action();
            }
        }
    }
}
