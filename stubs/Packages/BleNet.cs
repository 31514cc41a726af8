// Stands in for ble.net (nexus.protocols.ble) and, as StandIns.StrapAdapter, for the phone's Bluetooth with the host's heart-rate strap in range.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using nexus.protocols.ble;
using nexus.protocols.ble.scan;

namespace nexus.protocols.ble
{
    public enum EnabledDisabledState { Unknown, Disabled, Enabled, Disabling, Enabling }

    public enum ConnectionState { Disconnected, Connecting, Connected, Disconnecting }

    public enum ConnectionProgress { ConnectingToDevice, Connected, DeviceNotFound }

    public interface IObservableValue<T>
    {
        T Value { get; }
    }

    public interface IBluetoothLowEnergyAdapter
    {
        IObservableValue<EnabledDisabledState> CurrentState { get; }
        Task ScanForBroadcasts(ScanSettings settings, Action<IBlePeripheral> advertisementDiscovered, CancellationToken ct);
        Task<BlePeripheralConnectionRequest> ConnectToDevice(Guid id, TimeSpan timeout = default(TimeSpan), Action<ConnectionProgress> progress = null);
    }

    public interface IBleGattServerConnection
    {
        ConnectionState State { get; }
        int Rssi { get; }
        Task Disconnect();
        Task<byte[]> ReadCharacteristicValue(Guid service, Guid characteristic);
        IDisposable NotifyCharacteristicValue(Guid service, Guid characteristic, Action<byte[]> onValue);
    }

    public class BlePeripheralConnectionRequest
    {
        /// <summary>A successful request when gattServer is not null.</summary>
        public BlePeripheralConnectionRequest(IBleGattServerConnection gattServer) => GattServer = gattServer;
        public IBleGattServerConnection GattServer { get; }
        public bool IsSuccessful() => GattServer != null;
    }
}

namespace nexus.protocols.ble.scan
{
    public enum ScanMode { LowPower, Balanced, HighPower }

    public class ScanFilter
    {
    }

    public class ScanSettings
    {
        public ScanMode Mode { get; set; }
        public ScanFilter Filter { get; set; }
        public bool IgnoreRepeatBroadcasts { get; set; }
    }

    public interface IBleAdvertisement
    {
        string DeviceName { get; }
        IEnumerable<Guid> Services { get; }
    }

    public interface IBlePeripheral
    {
        Guid DeviceId { get; }
        int Rssi { get; }
        IBleAdvertisement Advertisement { get; }
    }
}

namespace StandIns
{
    /// <summary>The phone's Bluetooth: finds the host's strap (HostSettings.StrapFile) and plays its RR intervals.</summary>
    public class StrapAdapter : IBluetoothLowEnergyAdapter
    {
        public static readonly Guid StrapId = new Guid("5a1f0c3e-7d2b-4e8a-9c61-0d3b2f4a6e81");
        public const string StrapName = "HRM Strap";
        public const int StrapRssi = -60;
        internal static readonly Guid HeartRateService = new Guid("0000180d-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid HeartRateMeasurement = new Guid("00002a37-0000-1000-8000-00805f9b34fb");
        internal static readonly Guid BodySensorLocation = new Guid("00002a38-0000-1000-8000-00805f9b34fb");

        private static bool StrapInRange => HostSettings.BluetoothOn && !string.IsNullOrEmpty(HostSettings.StrapFile);

        public IObservableValue<EnabledDisabledState> CurrentState { get; } = new AdapterState();

        public async Task ScanForBroadcasts(ScanSettings settings, Action<IBlePeripheral> advertisementDiscovered, CancellationToken ct)
        {
            bool reported = false;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // Mode and Filter in the settings are not used: the strap is announced about
                    // once a second whatever they say, while a ble.net filter narrows what is
                    // reported.
                    if (StrapInRange && !(reported && settings.IgnoreRepeatBroadcasts))
                    {
                        reported = true;
                        advertisementDiscovered(new Strap());
                    }
                    await Task.Delay(1000, ct);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// The timeout is ignored and the answer comes at once: the strap is found only when it is
        /// in range and StrapId is asked for.
        /// </summary>
        public Task<BlePeripheralConnectionRequest> ConnectToDevice(Guid id, TimeSpan timeout = default(TimeSpan), Action<ConnectionProgress> progress = null)
        {
            progress?.Invoke(ConnectionProgress.ConnectingToDevice);
            bool found = StrapInRange && id == StrapId;
            progress?.Invoke(found ? ConnectionProgress.Connected : ConnectionProgress.DeviceNotFound);
            return Task.FromResult(new BlePeripheralConnectionRequest(found ? new StrapConnection() : null));
        }

        private class AdapterState : IObservableValue<EnabledDisabledState>
        {
            public EnabledDisabledState Value => HostSettings.BluetoothOn ? EnabledDisabledState.Enabled : EnabledDisabledState.Disabled;
        }

        private class Strap : IBlePeripheral, IBleAdvertisement
        {
            public Guid DeviceId => StrapId;
            public int Rssi => StrapRssi;
            public IBleAdvertisement Advertisement => this;
            public string DeviceName => StrapName;
            public IEnumerable<Guid> Services => new[] { HeartRateService };
        }

        private class StrapConnection : IBleGattServerConnection
        {
            private readonly List<CancellationTokenSource> feeds = new List<CancellationTokenSource>();
            private byte[] lastMeasurement = { 0x00, 0 };

            public ConnectionState State { get; private set; } = ConnectionState.Connected;
            /// <summary>
            /// A fixed signal strength; a real connection's RSSI changes with distance and
            /// surroundings.
            /// </summary>
            public int Rssi => StrapRssi;

            public Task Disconnect()
            {
                State = ConnectionState.Disconnecting;
                lock (feeds)
                {
                    foreach (var feed in feeds) feed.Cancel();
                    feeds.Clear();
                }
                State = ConnectionState.Disconnected;
                return Task.CompletedTask;
            }

            public Task<byte[]> ReadCharacteristicValue(Guid service, Guid characteristic)
            {
                if (State != ConnectionState.Connected) return Task.FromException<byte[]>(new InvalidOperationException("Not connected."));
                if (service == HeartRateService && characteristic == BodySensorLocation) return Task.FromResult(new byte[] { 1 }); // chest
                // Reading the measurement gives the last one notified (flags 0 and rate 0 before
                // any), whereas in the Bluetooth Heart Rate Service this characteristic only
                // notifies and a read is refused.
                if (service == HeartRateService && characteristic == HeartRateMeasurement) return Task.FromResult((byte[])lastMeasurement.Clone());
                return Task.FromException<byte[]>(new InvalidOperationException("No characteristic " + characteristic + " in service " + service + "."));
            }

            public IDisposable NotifyCharacteristicValue(Guid service, Guid characteristic, Action<byte[]> onValue)
            {
                if (State != ConnectionState.Connected) throw new InvalidOperationException("Not connected.");
                if (service != HeartRateService || characteristic != HeartRateMeasurement)
                    throw new InvalidOperationException("No notifying characteristic " + characteristic + " in service " + service + ".");
                var feed = new CancellationTokenSource();
                lock (feeds) feeds.Add(feed);
                string file = HostSettings.StrapFile;
                new Thread(() => Send(file, onValue, feed.Token)) { IsBackground = true, Name = "strap" }.Start();
                return new Subscription(() =>
                {
                    lock (feeds) feeds.Remove(feed);
                    feed.Cancel();
                });
            }

            // One Heart Rate Measurement per RR line of the file, each sent when its interval has passed.
            // A line may give the measurement's flags after the RR, in hex (default 10): bit 0 a
            // 16-bit heart rate, bit 3 the energy expended (the beats so far, as kJ), bit 4 the RR.
            private void Send(string file, Action<byte[]> onValue, CancellationToken stop)
            {
                var clock = Stopwatch.StartNew();
                long due = 0;
                int beats = 0;
                string[] lines;
                try { lines = File.ReadAllLines(file); }
                catch (Exception) { return; } // no readable file: the strap sends nothing
                foreach (var line in lines)
                {
                    string[] fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length == 0 || !double.TryParse(fields[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double rr) || rr <= 0) continue;
                    byte flags = fields.Length > 1 ? Convert.ToByte(fields[1], 16) : (byte)0x10;
                    beats++;
                    due += (long)Math.Round(rr);
                    long wait = due - clock.ElapsedMilliseconds;
                    if (stop.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, wait))) || stop.IsCancellationRequested) return;
                    int rr1024 = Math.Min(ushort.MaxValue, (int)Math.Round(rr * 1024 / 1000));
                    var value = new List<byte> { flags, (byte)Math.Max(1, Math.Min(255, Math.Round(60000 / rr))) };
                    if ((flags & 0x01) != 0) value.Add(0);
                    if ((flags & 0x08) != 0) value.AddRange(new[] { (byte)(beats & 0xFF), (byte)(beats >> 8) });
                    if ((flags & 0x10) != 0) value.AddRange(new[] { (byte)(rr1024 & 0xFF), (byte)(rr1024 >> 8) });
                    lastMeasurement = value.ToArray();
                    onValue(value.ToArray());
                }
            }
        }

        private class Subscription : IDisposable
        {
            private Action dispose;
            public Subscription(Action dispose) => this.dispose = dispose;
            public void Dispose() => Interlocked.Exchange(ref dispose, null)?.Invoke();
        }
    }
}
