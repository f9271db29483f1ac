using System;
using System.Collections.Generic;

namespace Managers
{
    /// <summary>
    /// SDK callbacks may arrive on any thread; they are queued here and run in order on the main
    /// thread by Update, called once a frame.
    /// </summary>
    public class GcloudCallbacksQueueManager : QSSingleton<GcloudCallbacksQueueManager>
    {
        private readonly Queue<Action> callbacks = new Queue<Action>();

        public void AddCallbackToQueue(Action callback)
        {
            lock (callbacks)
            {
                callbacks.Enqueue(callback);
            }
        }

        /// <summary>Runs what was queued before this call; what those add waits for the next one.</summary>
        public void Update()
        {
            Action[] queued;
            lock (callbacks)
            {
                queued = callbacks.ToArray();
                callbacks.Clear();
            }
            foreach (Action callback in queued)
            {
                callback();
            }
        }
    }
}
