using System;
using System.Collections.Generic;
using System.IO;

namespace appupdatercore.utility
{
    /// <summary>
    /// The program's settings, read once from the plain key=value file appupdater.p5i beside the
    /// exe. Blank lines and lines starting with # are skipped; a missing key reads as "".
    /// </summary>
    public class P5IManager
    {
        private static readonly P5IManager _instance = new P5IManager("appupdater.p5i");
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        protected P5IManager(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
            if (!File.Exists(path))
            {
                Logger.Instance.Error("Missing file: " + path);
                return;
            }

            foreach (string line in File.ReadAllLines(path))
            {
                int separator = line.IndexOf('=');
                if (line.TrimStart().StartsWith("#") || separator <= 0)
                {
                    continue;
                }
                _values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
        }

        public static P5IManager Instance
        {
            get
            {
                return _instance;
            }
        }

        public string Value(string key)
        {
            string value;
            return _values.TryGetValue(key, out value) ? value : "";
        }
    }
}
