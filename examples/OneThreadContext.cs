using System.Collections.Concurrent;
using System.Threading;

namespace Examples
{
    /// <summary>
    /// The host's part: a SynchronizationContext that runs every posted callback on one thread,
    /// one at a time, as a UI or game thread does. Lidgren calls back through the context that is
    /// current at Start/Connect.
    /// </summary>
    public sealed class OneThreadContext : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback, object)> myQueue = new();

        public OneThreadContext()
        {
            var thread = new Thread(() =>
            {
                SetSynchronizationContext(this);
                foreach (var (callback, state) in myQueue.GetConsumingEnumerable())
                {
                    callback(state);
                }
            }) { IsBackground = true, Name = "host" };
            thread.Start();
        }

        public override void Post(SendOrPostCallback d, object state) => myQueue.Add((d, state));

        /// <summary>
        /// Makes this context current on the calling thread, for the Start or Connect that follows.
        /// </summary>
        public static OneThreadContext Install()
        {
            var context = new OneThreadContext();
            SetSynchronizationContext(context);
            return context;
        }
    }
}
