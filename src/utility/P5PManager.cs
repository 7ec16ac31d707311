namespace appupdatercore.utility
{
    /// <summary>
    /// The user-facing strings, read from appupdater.p5p beside the exe in the same format as the
    /// settings.
    /// </summary>
    public class P5PManager : P5IManager
    {
        private static readonly P5PManager _instance = new P5PManager();

        private P5PManager()
            : base("appupdater.p5p")
        {
        }

        public static new P5PManager Instance
        {
            get
            {
                return _instance;
            }
        }
    }
}
