// Stand-in for Mono.Android: Java.IO (File, IOException), Java.Nio (ByteBuffer) and Java.Util.Concurrent (Semaphore, TimeUnit).
using System;
using System.Diagnostics;
using System.Threading;

namespace Java.IO
{
    /// <summary>Only the target of 002's alias `using File = Java.IO.File;`.</summary>
    public class File : Java.Lang.Object { private File() { } }

    public class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Nio
{
    public class ByteBuffer : Java.Lang.Object
    {
        private readonly byte[] data;
        private int position;
        internal ByteBuffer(byte[] data) { this.data = data; }

        public int Capacity() => data.Length;

        /// <summary>Copies dst.Length bytes from the current position and advances it.</summary>
        public ByteBuffer Get(byte[] dst)
        {
            // Underflow throws a plain RuntimeException here whose message names
            // BufferUnderflowException, where Java throws a BufferUnderflowException; this buffer
            // also has no limit, so reads stop only at capacity.
            if (dst.Length > data.Length - position)
                throw new Java.Lang.RuntimeException("BufferUnderflowException");
            Array.Copy(data, position, dst, 0, dst.Length);
            position += dst.Length;
            return this;
        }
    }
}

namespace Java.Util.Concurrent
{
    public sealed class TimeUnit : Java.Lang.Object
    {
        private readonly long millisPerUnit;
        private TimeUnit(long millisPerUnit) { this.millisPerUnit = millisPerUnit; }
        public static TimeUnit Milliseconds { get; } = new TimeUnit(1);
        internal long ToMillis(long duration) => duration * millisPerUnit;
    }

    /// <summary>Java's counting semaphore: Release always adds a permit (no maximum), Acquire blocks.</summary>
    public class Semaphore : Java.Lang.Object
    {
        private readonly object gate = new object();
        private int permits;
        public Semaphore(int permits) { this.permits = permits; }

        public void Acquire()
        {
            lock (gate)
            {
                while (permits <= 0) Monitor.Wait(gate);
                permits--;
            }
        }

        public bool TryAcquire(long timeout, TimeUnit unit)
        {
            var clock = Stopwatch.StartNew();
            long limit = unit.ToMillis(timeout);
            lock (gate)
            {
                while (permits <= 0)
                {
                    long left = limit - clock.ElapsedMilliseconds;
                    if (left <= 0) return false;
                    Monitor.Wait(gate, (int)Math.Min(left, int.MaxValue));
                }
                permits--;
                return true;
            }
        }

        public void Release()
        {
            lock (gate)
            {
                permits++;
                Monitor.Pulse(gate);
            }
        }
    }
}
