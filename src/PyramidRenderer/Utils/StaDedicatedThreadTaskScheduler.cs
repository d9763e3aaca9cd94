using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PyramidRenderer.Utils
{
    /// <summary>
    /// Represents a <see cref="TaskScheduler"/> that uses STA threads.
    /// </summary>
    public sealed class StaDedicatedThreadTaskScheduler : TaskScheduler, IDisposable
    {
        /// <summary>
        /// The collection of tasks to execute on the thread.
        /// </summary>
        private BlockingCollection<Task> tasks;

        /// <summary>
        /// The STA thread on which all tasks will be executed.
        /// </summary>
        private readonly Thread thread;

        /// <summary>
        /// Initializes a new instance of the <see cref="StaDedicatedThreadTaskScheduler"/> class.
        /// </summary>
        public StaDedicatedThreadTaskScheduler()
        {
            this.tasks = new BlockingCollection<Task>();

            // This single thread runs every queued task in FIFO order. GetConsumingEnumerable
            // blocks while the queue is empty and ends only after CompleteAdding, once the queue
            // is drained.
            this.thread = new Thread(() =>
            {
                foreach (var task in this.tasks.GetConsumingEnumerable())
                {
                    this.TryExecuteTask(task);
                }
            })
            {
                // A background thread does not keep the process alive if Dispose is never called.
                IsBackground = true
            };

            // The apartment state must be set before Start; setting it on a started thread throws.
            this.thread.SetApartmentState(ApartmentState.STA);
            this.thread.Start();
        }

        /// <summary>
        /// Queues a <see cref="Task"/> to be run.
        /// </summary>
        /// <param name="task"><see cref="Task"/> to be queued.</param>
        protected override void QueueTask(Task task)
        {
            this.tasks.Add(task);
        }

        /// <summary>
        /// Gets the tasks currently schedule.
        /// </summary>
        /// <returns>An <see cref="IEnumerable{T}"/> of <see cref="Task"/>.</returns>
        protected override IEnumerable<Task> GetScheduledTasks()
        {
            // This is a snapshot; the queue may change right after it is taken.
            return this.tasks.ToArray();
        }

        /// <summary>
        /// Determine is a <see cref="Task"/> can be executed inline.
        /// </summary>
        /// <param name="task"><see cref="Task"/> to execute</param>
        /// <param name="taskWasPreviouslyQueued"><see cref="bool"/> indicating if the <see cref="Task"/> has been queued</param>
        /// <returns>True if the task was executed inline on the STA thread, otherwise false</returns>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Tasks run inline only when the caller is already on the STA thread. Returning false
            // makes the caller wait for the queued copy, so every task stays on that one thread.
            return (Thread.CurrentThread == this.thread) && this.TryExecuteTask(task);
        }

        /// <summary>
        /// Indicates the maximum concurrency level this <see cref="TaskScheduler"/> is able to support.
        /// </summary>
        public override int MaximumConcurrencyLevel { get { return 1; } }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The order matters. CompleteAdding lets the loop finish the remaining tasks, Join
            // waits for it, and only then is the collection disposed. Setting tasks to null turns
            // a second Dispose into a no-op.
            if (this.tasks != null)
            {
                this.tasks.CompleteAdding();
                this.thread.Join();
                this.tasks.Dispose();
                this.tasks = null;
            }
        }
    }
}
