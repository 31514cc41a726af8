// Stand-in for Mono.Android: Android.Hardware.Camera2 (+ .Params) — one back camera "0" with a torch, whose frames come from HostSettings.CameraFile at 30 a second.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using Android.Hardware.Camera2.Params;
using Android.OS;
using Android.Runtime;
using Android.Views;
using StandIns;

namespace Android.Hardware.Camera2
{
    public class CameraAccessException : Android.Util.AndroidException
    {
        public CameraAccessException(string message) : base(message) { }
    }

    public enum CameraTemplate
    {
        Preview = 1,
    }

    public enum CameraError
    {
    }

    public enum FlashMode
    {
        Off = 0,
        Torch = 2,
    }

    public sealed class CameraManager : Java.Lang.Object
    {
        internal static readonly CameraManager Instance = new CameraManager();
        private readonly object gate = new object();
        private CameraDevice openDevice;
        private CameraDevice.StateCallback openCallback;
        private Handler openHandler;

        private CameraManager() { }

        /// <summary>
        /// This stub always gives the single id "0", while Android lists every camera the device
        /// has, possibly none.
        /// </summary>
        public string[] GetCameraIdList() => new[] { "0" };

        public CameraCharacteristics GetCameraCharacteristics(string cameraId)
        {
            CheckId(cameraId);
            return new CameraCharacteristics();
        }

        /// <summary>Posts callback.OnOpened(device) to the handler (null: this thread's looper). A device
        /// still open is closed first and its callback told OnDisconnected, as when a camera is taken over.</summary>
        public void OpenCamera(string cameraId, CameraDevice.StateCallback callback, Handler handler)
        {
            // No CAMERA permission is checked here, while Android throws SecurityException when
            // the app has not been granted it.
            CheckId(cameraId);
            handler = CameraDevice.HandlerOrCurrent(handler);
            var device = new CameraDevice();
            CameraDevice old;
            CameraDevice.StateCallback oldCallback;
            Handler oldHandler;
            lock (gate)
            {
                old = openDevice; oldCallback = openCallback; oldHandler = openHandler;
                openDevice = device; openCallback = callback; openHandler = handler;
            }
            if (old != null && !old.IsClosed)
            {
                old.Close();
                oldHandler.Post(() => oldCallback.OnDisconnected(old));
            }
            handler.Post(() => callback.OnOpened(device));
        }

        private static void CheckId(string cameraId)
        {
            // An unknown id throws a plain RuntimeException here, while Android throws
            // IllegalArgumentException from GetCameraCharacteristics and OpenCamera.
            if (cameraId != "0") throw new Java.Lang.RuntimeException("Unknown camera id: " + cameraId);
        }
    }

    public sealed class CameraCharacteristics : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object
        {
            internal Key() { }
        }

        public static Key FlashInfoAvailable { get; } = new Key();
        public static Key ScalerStreamConfigurationMap { get; } = new Key();

        internal CameraCharacteristics() { }

        /// <summary>
        /// Flash is always reported as available and the stream map is fixed, and any other key
        /// gives null, while a real device answers many more keys with its own values.
        /// </summary>
        public Java.Lang.Object Get(Key key)
        {
            if (key == FlashInfoAvailable) return Java.Lang.Boolean.True;
            if (key == ScalerStreamConfigurationMap) return new StreamConfigurationMap();
            return null;
        }
    }

    public sealed class CameraDevice : Java.Lang.Object
    {
        /// <summary>
        /// Android's StateCallback also has OnClosed, called once Close completes, but this stub
        /// neither declares nor calls it.
        /// </summary>
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnOpened(CameraDevice camera);
            public abstract void OnDisconnected(CameraDevice camera);
            public abstract void OnError(CameraDevice camera, [GeneratedEnum] CameraError error);
        }

        internal readonly FrameStream Stream = new FrameStream();
        private readonly object gate = new object();
        private CameraCaptureSession session;
        private bool closed;

        internal CameraDevice() { }

        internal bool IsClosed { get { lock (gate) return closed; } }

        public CaptureRequest.Builder CreateCaptureRequest(CameraTemplate templateType)
        {
            CheckOpen();
            // The template argument is ignored, so every builder starts from the same preview
            // defaults, while Android gives each template its own.
            return new CaptureRequest.Builder();
        }

        /// <summary>Replaces any session this device had; posts callback.OnConfigured(session) to the handler.</summary>
        public void CreateCaptureSession(IList<Surface> outputs, CameraCaptureSession.StateCallback callback, Handler handler)
        {
            handler = HandlerOrCurrent(handler);
            CameraCaptureSession created;
            lock (gate)
            {
                if (closed) throw new Java.Lang.RuntimeException("CameraDevice was already closed");
                if (session != null) session.Closed = true;
                session = created = new CameraCaptureSession(this, outputs);
            }
            Stream.Stop(null);
            handler.Post(() => callback.OnConfigured(created));
        }

        /// <summary>Stops the frame stream (torch off).</summary>
        public void Close()
        {
            lock (gate)
            {
                closed = true;
                if (session != null) session.Closed = true;
            }
            Stream.Stop(null);
        }

        private void CheckOpen()
        {
            if (IsClosed) throw new Java.Lang.RuntimeException("CameraDevice was already closed");
        }

        internal static Handler HandlerOrCurrent(Handler handler) =>
            handler ?? new Handler(Looper.MyLooper() ?? throw new Java.Lang.RuntimeException("No handler given, and current thread has no looper!"));
    }

    public sealed class CameraCaptureSession : Java.Lang.Object
    {
        /// <summary>
        /// Android's session StateCallback also has OnActive, OnReady and OnClosed, but this stub
        /// calls only OnConfigured and never OnConfigureFailed.
        /// </summary>
        public abstract class StateCallback : Java.Lang.Object
        {
            public abstract void OnConfigured(CameraCaptureSession session);
            public abstract void OnConfigureFailed(CameraCaptureSession session);
        }

        /// <summary>
        /// This stub only ever calls OnCaptureCompleted, once per frame, while Android also has
        /// OnCaptureStarted and may call OnCaptureProgressed, OnCaptureFailed and
        /// OnCaptureBufferLost.
        /// </summary>
        public abstract class CaptureCallback : Java.Lang.Object
        {
            public virtual void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result) { }
            public virtual void OnCaptureProgressed(CameraCaptureSession session, CaptureRequest request, CaptureResult partialResult) { }
            public virtual void OnCaptureFailed(CameraCaptureSession session, CaptureRequest request, CaptureFailure failure) { }
            public virtual void OnCaptureBufferLost(CameraCaptureSession session, CaptureRequest request, Surface target, long frameNumber) { }
        }

        private readonly CameraDevice device;
        private readonly List<Surface> outputs;
        private int sequence;
        internal volatile bool Closed;

        internal CameraCaptureSession(CameraDevice device, IList<Surface> outputs)
        {
            this.device = device;
            this.outputs = new List<Surface>(outputs);
        }

        /// <summary>Starts the frame stream, or replaces the request it repeats; the capture callback runs on
        /// the handler (null: this thread's looper) once per frame.</summary>
        public int SetRepeatingRequest(CaptureRequest request, CaptureCallback listener, Handler handler)
        {
            CheckOpen();
            // A request with no targets is accepted and one with an unconfigured target throws
            // RuntimeException, while Android throws IllegalArgumentException in both cases.
            foreach (Surface target in request.Targets)
                if (!outputs.Contains(target)) throw new Java.Lang.RuntimeException("CaptureRequest contains unconfigured Input/Output Surface!");
            if (listener != null) handler = CameraDevice.HandlerOrCurrent(handler);
            device.Stream.Start(this, request, listener, handler);
            return Interlocked.Increment(ref sequence);
        }

        public void AbortCaptures()
        {
            CheckOpen();
            device.Stream.Stop(this);
        }

        public void Close()
        {
            Closed = true;
            device.Stream.Stop(this);
        }

        private void CheckOpen()
        {
            if (Closed) throw new Java.Lang.RuntimeException("Session has been closed; further changes are illegal.");
        }
    }

    public sealed class CaptureRequest : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object
        {
            internal readonly string Name;
            internal Key(string name) { Name = name; }
        }

        public static Key BlackLevelLock { get; } = new Key("android.blackLevel.lock");
        public static Key ControlAeLock { get; } = new Key("android.control.aeLock");
        public static Key ControlAwbLock { get; } = new Key("android.control.awbLock");
        public static Key ControlAfMode { get; } = new Key("android.control.afMode");
        public static Key ControlAfTrigger { get; } = new Key("android.control.afTrigger");
        public static Key ControlMode { get; } = new Key("android.control.mode");
        public static Key ControlAeMode { get; } = new Key("android.control.aeMode");
        public static Key ControlAwbMode { get; } = new Key("android.control.awbMode");
        public static Key ControlAeTargetFpsRange { get; } = new Key("android.control.aeTargetFpsRange");
        public static Key FlashMode { get; } = new Key("android.flash.mode");

        internal readonly Dictionary<string, Java.Lang.Object> Values;
        internal readonly List<Surface> Targets;

        private CaptureRequest(Dictionary<string, Java.Lang.Object> values, List<Surface> targets)
        {
            Values = values;
            Targets = targets;
        }

        internal bool TorchOn => Values.TryGetValue(FlashMode.Name, out Java.Lang.Object v) && v is Java.Lang.Integer i && i.Value == (int)Camera2.FlashMode.Torch;

        public sealed class Builder : Java.Lang.Object
        {
            private readonly object gate = new object();
            private readonly List<Surface> targets = new List<Surface>();

            // The preview template's defaults.
            private readonly Dictionary<string, Java.Lang.Object> values = new Dictionary<string, Java.Lang.Object>
            {
                [BlackLevelLock.Name] = false,
                [ControlAeLock.Name] = false,
                [ControlAwbLock.Name] = false,
                [ControlMode.Name] = 1,
                [ControlAeMode.Name] = 1,
                [ControlAwbMode.Name] = 1,
                [ControlAfMode.Name] = 4,
                [FlashMode.Name] = (int)Camera2.FlashMode.Off,
            };

            internal Builder() { }

            public void Set(Key key, Java.Lang.Object value)
            {
                lock (gate)
                {
                    if (value == null) values.Remove(key.Name);
                    else values[key.Name] = value;
                }
            }

            public void AddTarget(Surface outputTarget)
            {
                lock (gate) if (!targets.Contains(outputTarget)) targets.Add(outputTarget);
            }

            public CaptureRequest Build()
            {
                lock (gate) return new CaptureRequest(new Dictionary<string, Java.Lang.Object>(values), new List<Surface>(targets));
            }
        }
    }

    public class CaptureResult : Java.Lang.Object
    {
        public sealed class Key : Java.Lang.Object
        {
            internal readonly string Name;
            internal Key(string name) { Name = name; }
        }

        public static Key SensorExposureTime { get; } = new Key("android.sensor.exposureTime");
        public static Key SensorSensitivity { get; } = new Key("android.sensor.sensitivity");
        public static Key SensorFrameDuration { get; } = new Key("android.sensor.frameDuration");
        public static Key ControlAeLock { get; } = new Key("android.control.aeLock");
        public static Key BlackLevelLock { get; } = new Key("android.blackLevel.lock");
        public static Key ControlAwbLock { get; } = new Key("android.control.awbLock");
        public static Key ControlAfMode { get; } = new Key("android.control.afMode");
        public static Key ControlMode { get; } = new Key("android.control.mode");

        private readonly Dictionary<string, Java.Lang.Object> values;
        internal CaptureResult(Dictionary<string, Java.Lang.Object> values) { this.values = values; }

        /// <summary>The value, or null when the result does not hold the key.</summary>
        public Java.Lang.Object Get(Key key) => values.TryGetValue(key.Name, out Java.Lang.Object v) ? v : null;
    }

    public sealed class TotalCaptureResult : CaptureResult
    {
        internal TotalCaptureResult(Dictionary<string, Java.Lang.Object> values) : base(values) { }
    }

    public sealed class CaptureFailure : Java.Lang.Object
    {
        private CaptureFailure() { }
    }

    /// <summary>A device's sensor: while a repeating request runs, a thread paced by the clock makes one frame
    /// every 1/30 s — line k of HostSettings.CameraFile (read when the device first streams), dark past its
    /// end — and hands it to the ImageReaders the request targets, then posts OnCaptureCompleted.</summary>
    internal sealed class FrameStream
    {
        private const double FramesPerSecond = 30;
        private readonly object gate = new object();
        private CameraCaptureSession session;
        private CaptureRequest request;
        private CameraCaptureSession.CaptureCallback callback;
        private Handler handler;
        private double[] lines;
        private long next, baseIndex, baseTicks;
        private int generation;
        private bool running;

        internal void Start(CameraCaptureSession session, CaptureRequest request, CameraCaptureSession.CaptureCallback callback, Handler handler)
        {
            lock (gate)
            {
                this.session = session; this.request = request; this.callback = callback; this.handler = handler;
                AndroidDevices.SetTorch(request.TorchOn);
                if (running) return;
                running = true;
                lines = lines ?? ReadCameraFile();
                baseIndex = next;
                baseTicks = Stopwatch.GetTimestamp();
                int gen = ++generation;
                new Thread(() => Run(gen)) { IsBackground = true, Name = "camera sensor" }.Start();
            }
        }

        /// <summary>Stops the stream (only if it runs for that session, when one is given); the torch goes off.</summary>
        internal void Stop(CameraCaptureSession onlyFor)
        {
            lock (gate)
            {
                if (!running || (onlyFor != null && onlyFor != session)) return;
                StopLocked();
            }
        }

        private void StopLocked()
        {
            running = false;
            generation++;
            session = null; request = null; callback = null; handler = null;
            Monitor.PulseAll(gate);
            AndroidDevices.SetTorch(false);
        }

        private long DueTicks(long index) => baseTicks + (long)Math.Round((index - baseIndex) * Stopwatch.Frequency / FramesPerSecond);

        private void Run(int gen)
        {
            lock (gate)
            {
                while (generation == gen)
                {
                    long now = Stopwatch.GetTimestamp();
                    long due = DueTicks(next);
                    if (now < due)
                    {
                        Monitor.Wait(gate, (int)Math.Ceiling((due - now) * 1000.0 / Stopwatch.Frequency));
                        continue;
                    }
                    // Fallen behind (e.g. the machine stalled): the sensor does not catch up, frames are lost.
                    long current = baseIndex + (long)((now - baseTicks) * FramesPerSecond / Stopwatch.Frequency);
                    if (current > next + 2) next = current;
                    Deliver(next++);
                }
            }
        }

        private void Deliver(long index)
        {
            long timestampNs = (long)(DueTicks(index) * (1e9 / Stopwatch.Frequency));
            double value = index < lines.Length ? lines[index] : 0;
            foreach (Surface target in request.Targets)
            {
                if (target.Reader.IsClosed) { StopLocked(); return; }
                target.Reader.Deliver(timestampNs, value);
            }
            if (callback == null) return;
            // Each result repeats the request's settings plus a fixed 10 ms exposure, sensitivity
            // 100 and a 1/30 s frame duration, while a real device reports the values it actually
            // used.
            var values = new Dictionary<string, Java.Lang.Object>(request.Values)
            {
                [CaptureResult.SensorExposureTime.Name] = new Java.Lang.Long(10000000),
                [CaptureResult.SensorSensitivity.Name] = 100,
                [CaptureResult.SensorFrameDuration.Name] = new Java.Lang.Long((long)(1e9 / FramesPerSecond)),
            };
            CameraCaptureSession s = session;
            CaptureRequest r = request;
            CameraCaptureSession.CaptureCallback cb = callback;
            var result = new TotalCaptureResult(values);
            handler.Post(() => cb.OnCaptureCompleted(s, r, result));
        }

        /// <summary>One mean brightness (0-255) per line; blank or unreadable lines are skipped.</summary>
        private static double[] ReadCameraFile()
        {
            var values = new List<double>();
            string path = HostSettings.CameraFile;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                foreach (string line in File.ReadLines(path))
                    if (double.TryParse(line.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                        values.Add(Math.Max(0, Math.Min(255, v)));
            return values.ToArray();
        }
    }
}

namespace Android.Hardware.Camera2.Params
{
    public sealed class StreamConfigurationMap : Java.Lang.Object
    {
        internal StreamConfigurationMap() { }

        /// <summary>The YUV_420_888 sizes an ImageReader can get, largest first.</summary>
        public Android.Util.Size[] GetOutputSizes(Java.Lang.Class klass) =>
            new[] { new Android.Util.Size(640, 480), new Android.Util.Size(352, 288), new Android.Util.Size(176, 144) };

        /// <summary>
        /// Format and size are ignored and 1/30 s always comes back, while on Android the value
        /// depends on both and on the device.
        /// </summary>
        public long GetOutputMinFrameDuration(int format, Android.Util.Size size) => (long)(1e9 / 30);
    }
}
