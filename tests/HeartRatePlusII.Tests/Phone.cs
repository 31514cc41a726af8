using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HeartRatePlusII.Tests
{
    /// <summary>
    /// The app as a user runs it: the host program (stubs/AndroidHost) started as a child
    /// process on a data folder of its own, commands on its input.
    /// </summary>
    sealed class Phone : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "hrp-test-" + Guid.NewGuid().ToString("N"));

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
        public string Write(string name, System.Collections.Generic.IEnumerable<string> lines)
        {
            string path = Path.Combine(Data, name);
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>A shared preference of the app, or null.</summary>
        public string Pref(string key)
        {
            string path = Path.Combine(Data, "shared_prefs", "HeartRate.xml");
            if (!File.Exists(path))
                return null;
            return XDocument.Load(path).Root.Elements("string").Where(e => (string)e.Attribute("name") == key).Select(e => e.Value).FirstOrDefault();
        }

        /// <summary>A Xamarin.Essentials SecureStorage value of the app, or null.</summary>
        public string Secure(string key)
        {
            string path = Path.Combine(Data, "securestorage.txt");
            if (!File.Exists(path))
                return null;
            return File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => Uri.UnescapeDataString(p[0]) == key).Select(p => Uri.UnescapeDataString(p[1])).FirstOrDefault();
        }

        public string Files => Path.Combine(Data, "files");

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
