namespace appupdatercommon.utilities
{
    /// <summary>
    /// One "-name" or "-name=value" option; Argument is "" when no value was given.
    /// </summary>
    public class CommandLineOption
    {
        public string Name { get; private set; }
        public string Argument { get; private set; }

        public CommandLineOption(string name, string argument)
        {
            Name = name;
            Argument = argument;
        }
    }
}
