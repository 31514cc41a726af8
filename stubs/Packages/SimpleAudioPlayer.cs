// Stands in for Plugin.SimpleAudioPlayer: plays sounds from the app's assets by showing a line per action.
using System;
using System.Globalization;
using System.IO;
using StandIns;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        double Volume { get; set; }
        bool Load(string fileName);
        void Play();
        void Stop();
        void Seek(double position);
    }

    public static class CrossSimpleAudioPlayer
    {
        private static readonly Lazy<ISimpleAudioPlayer> current = new Lazy<ISimpleAudioPlayer>(CreateSimpleAudioPlayer);

        public static ISimpleAudioPlayer Current => current.Value;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new SimpleAudioPlayerImplementation();
    }

    public class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        private string loaded;
        private double volume = 1;

        public double Volume
        {
            get => volume;
            set { volume = Math.Max(0, Math.Min(1, value)); Tell("set"); }
        }

        public bool Load(string fileName)
        {
            var folder = HostSettings.AssetsFolder;
            loaded = folder != null && File.Exists(Path.Combine(folder, fileName)) ? fileName : null;
            return loaded != null;
        }

        public void Play() => Tell("play");

        public void Stop() => Tell("stop");

        public void Seek(double position) => Tell("seek " + position.ToString(CultureInfo.InvariantCulture) + "s");

        /// <summary>
        /// No audio is played: each action shows a line, and with no file loaded nothing happens at
        /// all, whereas the plugin plays through the device.
        /// </summary>
        private void Tell(string action)
        {
            if (loaded != null)
                HostSettings.Show("sound: " + action + " " + loaded + " volume " + Math.Round(volume, 2).ToString(CultureInfo.InvariantCulture));
        }
    }
}
