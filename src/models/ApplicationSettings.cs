using System.Globalization;

namespace appupdatercore.models
{
    public class ApplicationSettings
    {
        /// <summary>
        /// The UI culture's name, such as "fr-FR"; "" for the invariant culture.
        /// </summary>
        public string MyLanguage { get; set; }

        public ApplicationSettings()
        {
            MyLanguage = CultureInfo.CurrentUICulture.Name;
        }
    }
}
