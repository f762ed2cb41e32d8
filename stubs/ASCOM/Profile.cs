// Stand-in for the ASCOM Platform (driver profile store): only the members this project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ASCOM.Utilities
{
    // Keeps each driver's values in <application data>/ASCOM/Profile/<DeviceType>/<driverId>.txt, one
    // "name=value" line each (\\, \n, \r and \e stand for backslash, line feed, carriage return and '=').
    // The empty name holds the description given at registration.
    public class Profile : IDisposable
    {
        private static readonly object Sync = new object();

        public Profile()
        {
        }

        /// <summary>
        /// The argument is ignored here; in the ASCOM Platform it controls whether errors from
        /// profile access are suppressed.
        /// </summary>
        public Profile(bool ignoreExceptions)
        {
        }

        /// <summary>
        /// Has no default here, so FileName throws until it is set; the platform's Profile starts
        /// with Telescope.
        /// </summary>
        public string DeviceType { get; set; }

        public string GetValue(string driverId, string name, string subKey, string defaultValue)
        {
            var key = string.IsNullOrEmpty(subKey) ? name : subKey + "\\" + name;
            return Read(driverId).TryGetValue(key, out var value) ? value : defaultValue;
        }

        public void WriteValue(string driverId, string name, string value) => Update(driverId, values => values[name] = value ?? string.Empty);

        public void Register(string driverId, string description) => Update(driverId, values => values[string.Empty] = description);

        public void Unregister(string driverId)
        {
            var file = FileName(driverId);
            lock (Sync)
                if (File.Exists(file))
                    File.Delete(file);
        }

        public void Dispose()
        {
        }

        private string FileName(string driverId) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ASCOM", "Profile", DeviceType, driverId + ".txt");

        private Dictionary<string, string> Read(string driverId)
        {
            var values = new Dictionary<string, string>();
            var file = FileName(driverId);
            lock (Sync)
            {
                if (!File.Exists(file))
                    return values;
                foreach (var line in File.ReadAllLines(file))
                {
                    var split = line.IndexOf('=');
                    if (split >= 0)
                        values[Unescape(line.Substring(0, split))] = Unescape(line.Substring(split + 1));
                }
            }
            return values;
        }

        private void Update(string driverId, Action<Dictionary<string, string>> change)
        {
            var file = FileName(driverId);
            lock (Sync)
            {
                var values = Read(driverId);
                change(values);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllLines(file, values.Select(v => Escape(v.Key) + "=" + Escape(v.Value)));
            }
        }

        private static string Escape(string text) =>
            text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("=", "\\e");

        private static string Unescape(string text)
        {
            var result = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 'e' ? '=' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }
    }
}
