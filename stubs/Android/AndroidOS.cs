// Stand-in for Mono.Android: Android.OS (Looper, Handler, HandlerThread, Bundle) — real looper threads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    /// <summary>
    /// This holds nothing in the stub; Android's Bundle is a map of keyed values, such as saved
    /// instance state.
    /// </summary>
    public class Bundle : Java.Lang.Object
    {
    }

    /// <summary>A thread's message queue: Loop runs messages in due-time order until Quit/QuitSafely.
    /// An exception thrown by a message is not caught; it leaves Loop, as on Android.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        private sealed class Message
        {
            public long Due, Seq;
            public Handler Target;
            public Action Callback;
        }

        [ThreadStatic] private static Looper current;
        private static Looper main;
        private readonly object gate = new object();
        private readonly List<Message> queue = new List<Message>();
        private long seq;
        private bool quitting;

        private Looper() { }

        internal static long UptimeMillis => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;

        public static Looper MainLooper => Volatile.Read(ref main);

        public static Looper MyLooper() => current;

        public static void Prepare()
        {
            if (current != null) throw new Java.Lang.RuntimeException("Only one Looper may be created per thread");
            current = new Looper();
        }

        public static void PrepareMainLooper()
        {
            Prepare();
            // Android signals a second main looper with IllegalStateException; the stub throws
            // RuntimeException with the same message.
            if (Interlocked.CompareExchange(ref main, current, null) != null)
                throw new Java.Lang.RuntimeException("The main Looper has already been prepared.");
        }

        public static void Loop()
        {
            Looper me = current ?? throw new Java.Lang.RuntimeException("No Looper; Looper.prepare() wasn't called on this thread.");
            for (Message m; (m = me.Next()) != null;)
                m.Callback();
        }

        /// <summary>Drops every pending message; Loop returns.</summary>
        public void Quit()
        {
            lock (gate)
            {
                quitting = true;
                queue.Clear();
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>Messages already due still run; later ones are dropped; then Loop returns.</summary>
        public void QuitSafely()
        {
            lock (gate)
            {
                quitting = true;
                long now = UptimeMillis;
                queue.RemoveAll(m => m.Due > now);
                Monitor.PulseAll(gate);
            }
        }

        internal bool Enqueue(Handler target, Action callback, long due)
        {
            lock (gate)
            {
                if (quitting) return false;
                var m = new Message { Due = due, Seq = seq++, Target = target, Callback = callback };
                int i = queue.Count;
                while (i > 0 && queue[i - 1].Due > due) i--;
                queue.Insert(i, m);
                Monitor.PulseAll(gate);
                return true;
            }
        }

        internal void RemoveAll(Handler target)
        {
            lock (gate) queue.RemoveAll(m => m.Target == target);
        }

        private Message Next()
        {
            lock (gate)
            {
                while (true)
                {
                    long now = UptimeMillis;
                    if (queue.Count > 0 && queue[0].Due <= now)
                    {
                        Message m = queue[0];
                        queue.RemoveAt(0);
                        return m;
                    }
                    if (quitting) { queue.Clear(); return null; }
                    if (queue.Count == 0) Monitor.Wait(gate);
                    else Monitor.Wait(gate, (int)Math.Min(queue[0].Due - now, int.MaxValue));
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper looper;

        public Handler() : this(Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("Can't create handler inside thread that has not called Looper.prepare()"))
        {
        }

        public Handler(Looper looper)
        {
            this.looper = looper ?? throw new ArgumentNullException(nameof(looper));
        }

        public bool Post(Action action) => looper.Enqueue(this, action, Looper.UptimeMillis);

        public bool PostDelayed(Action action, long delayMillis) => looper.Enqueue(this, action, Looper.UptimeMillis + Math.Max(0, delayMillis));

        /// <summary>With a null token, removes every callback and message this handler posted.</summary>
        public void RemoveCallbacksAndMessages(Java.Lang.Object token) => looper.RemoveAll(this);
    }

    public class HandlerThread : Java.Lang.Thread
    {
        private readonly object gate = new object();
        private Looper looper;

        public HandlerThread(string name) : base(name) { }

        public override void Run()
        {
            Looper.Prepare();
            lock (gate)
            {
                looper = Looper.MyLooper();
                Monitor.PulseAll(gate);
            }
            Looper.Loop();
        }

        /// <summary>Waits until the started thread has made its looper; null if the thread was never started.</summary>
        public Looper Looper
        {
            get
            {
                lock (gate)
                {
                    while (looper == null && Started) Monitor.Wait(gate);
                    return looper;
                }
            }
        }

        public bool QuitSafely()
        {
            Looper l = Looper;
            if (l == null) return false;
            l.QuitSafely();
            return true;
        }
    }
}
