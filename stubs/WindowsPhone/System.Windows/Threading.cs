// Stand-in for Silverlight's System.Windows.Threading: a work queue pumped by the UI thread (the host or a test).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace System.Windows.Threading
{
    public sealed class Dispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private Thread thread = Thread.CurrentThread;

        // A new Application: the one dispatcher (the app caches it) starts empty on the calling thread.
        internal void Reset()
        {
            lock (queue)
            {
                queue.Clear();
                thread = Thread.CurrentThread;
            }
        }

        public bool CheckAccess()
        {
            return Thread.CurrentThread == thread;
        }

        public void BeginInvoke(Action a)
        {
            lock (queue)
            {
                queue.Enqueue(a);
                Monitor.PulseAll(queue);
            }
        }

        public void BeginInvoke(Delegate d, params object[] args)
        {
            BeginInvoke(() =>
            {
                try
                {
                    d.DynamicInvoke(args);
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            });
        }

        // Host: runs queued work (and work queued meanwhile) until the queue is empty.
        public bool RunPending()
        {
            bool ran = false;
            while (true)
            {
                Action a;
                lock (queue)
                {
                    if (queue.Count == 0)
                    {
                        return ran;
                    }
                    a = queue.Dequeue();
                }
                ran = true;
                a();
            }
        }

        // Host: waits until work is queued or the timeout passes, then runs it.
        public bool WaitAndRun(TimeSpan timeout)
        {
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    Monitor.Wait(queue, timeout);
                }
            }
            return RunPending();
        }
    }
}
