using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AyaNova.PlugIn.V8
{
    /// <summary>
    /// Runs async code to its end on the calling thread: every continuation comes back to this
    /// thread, so the v7 business objects are only ever used from the thread that opened them.
    /// </summary>
    internal static class AsyncPump
    {
        public static void Run(Func<Task> func)
        {
            Run<bool>(async () =>
            {
                await func();
                return true;
            });
        }

        /// <summary>The task's result; a failed task throws its own exception, not an AggregateException.</summary>
        public static T Run<T>(Func<Task<T>> func)
        {
            var previous = SynchronizationContext.Current;
            var pump = new PumpContext();
            SynchronizationContext.SetSynchronizationContext(pump);
            try
            {
                Task<T> task = func();
                // The pump runs until the task is over, whichever thread ends it.
                task.ContinueWith(t => pump.Complete(), TaskScheduler.Default);
                pump.RunUntilComplete();
                return task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        sealed class PumpContext : SynchronizationContext
        {
            readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> _queue = new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                _queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public void RunUntilComplete()
            {
                foreach (var work in _queue.GetConsumingEnumerable())
                    work.Key(work.Value);
            }

            public void Complete()
            {
                _queue.CompleteAdding();
            }
        }
    }
}
