using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>
    /// The app as a user runs it: the host program (stubs/AndroidHost) started as a child
    /// process on a data folder of its own, commands on its input.
    /// </summary>
    sealed class Phone : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "hrp-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>The privacy page: tick the policy's acceptance and close the page.</summary>
        public static readonly string PrivacyPage = "tap " + AppResource.String124 + "; tap " + AppResource.String100;
        /// <summary>First start: allow the notifications the app asks for, then accept the privacy policy.</summary>
        public static readonly string AcceptPrivacy = "answer Allow; " + PrivacyPage;
        /// <summary>First start: accept the privacy policy, then close the intro pop-up of the main tab.</summary>
        public static readonly string FirstStart = AcceptPrivacy + "; tap " + AppResource.String100;
        /// <summary>The first tap on Start asks the camera permission and does not start; the next one does.</summary>
        public static readonly string StartSession = "tap " + AppResource.String18 + "...; answer Allow; wait 1; tap " + AppResource.String18 + "...";

        public Phone()
        {
            Directory.CreateDirectory(Data);
        }

        /// <summary>Starts the app, types the commands and returns all it printed.</summary>
        public string Run(string commands, params string[] options)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AndroidHost.dll"));
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(Data);
            foreach (var option in options)
                start.ArgumentList.Add(option);
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(commands.Replace("; ", "\n") + "\nquit\n");
                process.StandardInput.Close();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(180000))
                {
                    process.Kill(true);
                    throw new TimeoutException(output.Result);
                }
                return output.Result + error.Result;
            }
        }

        /// <summary>Writes a file of lines (camera brightness or strap RR) and returns its path.</summary>
        public string Write(string name, IEnumerable<string> lines)
        {
            string path = Path.Combine(Data, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        string PrefsFile => Path.Combine(Data, "shared_prefs", "HeartRate.xml");

        /// <summary>A shared preference of the app, or null.</summary>
        public string Pref(string key)
        {
            if (!File.Exists(PrefsFile))
                return null;
            return XDocument.Load(PrefsFile).Root.Elements("string").Where(e => (string)e.Attribute("name") == key).Select(e => e.Value).FirstOrDefault();
        }

        /// <summary>A Xamarin.Essentials SecureStorage value of the app, or null.</summary>
        public string Secure(string key)
        {
            string path = Path.Combine(Data, "securestorage.txt");
            if (!File.Exists(path))
                return null;
            return File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => Uri.UnescapeDataString(p[0]) == key).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
        }

        /// <summary>Sets shared preferences of the app (keys and values in turn), keeping the others the file holds.</summary>
        public void Prefs(params string[] keysAndValues)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PrefsFile));
            var map = File.Exists(PrefsFile) ? XElement.Load(PrefsFile) : new XElement("map");
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                map.Elements("string").Where(e => (string)e.Attribute("name") == keysAndValues[i]).Remove();
                map.Add(new XElement("string", new XAttribute("name", keysAndValues[i]), keysAndValues[i + 1]));
            }
            map.Save(PrefsFile);
        }

        public string Files => Path.Combine(Data, "files");

        /// <summary>The session files the app archived.</summary>
        public string[] Archives => Directory.GetFiles(Files, "*.hrp");

        /// <summary>The RR intervals (ms) of an archived session.</summary>
        public static int[] ArchivedRR(string file) =>
            File.ReadLines(file).Where(l => l.StartsWith("F\t")).Select(l => int.Parse(l.Split('\t')[2])).ToArray();

        /// <summary>What the host printed after each command, in order, each starting with the command.</summary>
        public static string[] Screens(string output) => output.Split("\n> ").Skip(1).ToArray();

        /// <summary>What the host printed after the nth (from 1; -1 the last) command that reads command, up to the next command.</summary>
        public static string After(string output, string command, int nth = 1)
        {
            var screens = Screens(output).Where(s => s.StartsWith(command + "\n")).ToList();
            Assert.True(screens.Count >= Math.Abs(nth), "no screen after " + command + " #" + nth + "\n" + output);
            return screens[nth > 0 ? nth - 1 : screens.Count + nth];
        }

        /// <summary>RR intervals in ms at BPM whose spacing sways with a 10 s breath.</summary>
        public static List<double> Paced(double bpm, double seconds)
        {
            var rr = new List<double>();
            for (double t = 0; t < seconds * 1000; t += rr[rr.Count - 1])
                rr.Add(Math.Round(60000 / bpm * (1 - 0.1 * Math.Sin(2 * Math.PI * t / 10000))));
            return rr;
        }

        /// <summary>Camera frames (30 a second), each a mean brightness: a dip at each beat of rr on a steady level.</summary>
        public static IEnumerable<string> Camera(IList<double> rr)
        {
            double beat = 0;
            int k = 0;
            for (int i = 0; ; i++)
            {
                double t = i * 1000.0 / 30;
                while (k < rr.Count && beat + rr[k] <= t)
                    beat += rr[k++];
                if (k == rr.Count)
                    yield break;
                yield return (120 - 6 * Math.Exp(-6 * (t - beat) / rr[k])).ToString("0.00", CultureInfo.InvariantCulture);
            }
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Data, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
