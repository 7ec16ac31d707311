namespace appupdatercore.utility
{
    public class CustomerFileSupport
    {
        private CustomerFileSupport()
        {
        }

        /// <summary>
        /// Turns a culture name into the form the records and billboards use: "fr-FR" gives "fr",
        /// or "fr-FR" itself when full is true. An empty name, the invariant culture's, gives "en".
        /// </summary>
        public static string GetLanguage(string language, bool full)
        {
            if (string.IsNullOrEmpty(language))
            {
                return "en";
            }
            return full ? language : language.Split('-')[0].ToLowerInvariant();
        }
    }
}
