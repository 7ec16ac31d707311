using System;
using System.Collections.Generic;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// The options given on the command line, as "-name" or "-name=value". Names are matched
    /// without regard to case; anything not starting with '-' is ignored.
    /// </summary>
    public class CommandLineManager
    {
        private readonly List<CommandLineOption> _options = new List<CommandLineOption>();

        public CommandLineManager(string[] args)
        {
            foreach (string arg in args)
            {
                if (!arg.StartsWith("-") || arg.Length < 2)
                {
                    continue;
                }

                int separator = arg.IndexOf('=');
                _options.Add(separator < 0
                    ? new CommandLineOption(arg.Substring(1), "")
                    : new CommandLineOption(arg.Substring(1, separator - 1), arg.Substring(separator + 1)));
            }
        }

        public bool HasGivenOption(string name)
        {
            return GetGivenOptionFromString(name) != null;
        }

        /// <summary>
        /// Returns null when the option was not given.
        /// </summary>
        public CommandLineOption GetGivenOptionFromString(string name)
        {
            return _options.Find(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
