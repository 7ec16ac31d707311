using System;
using System.Drawing;
using System.Drawing.Text;
using ApplicationController = appupdatercore.controllers.ApplicationController;

namespace appupdatercore.utility // do not remove/change the namespace
{
    public class LookAndFeelManager
    {
        private LookAndFeelManager()
        {
        }

        /// <summary>
        /// Find a font family that is installed on the user's system. Priority is given based on the setting name in the P5I file and the specific order of the 
        /// search will be {current application langage}.{setting} followed by {setting}.
        /// </summary>
        /// <remarks>
        /// If no fonts are found, this will default back to "sansserif".
        /// </remarks>
        /// <param name="settingsBaseName">base name of the setting name (no language/OS modifier)</param>
        /// <returns>first font family that matches our specified search order</returns>
        public static FontFamily FindInstalledFontFamily(string settingsBaseName)
        {
            // Get the language of the application, we might not use it, but we're going to need it if we have language specific settings
            string language = ApplicationController.Instance.GetLanguage(true);

            // We're going to keep a list of all of our values to parse (in search order) as well as put together a fall-back font list
            string fonts = "";

            // attempt the language specific font first
            if (!string.IsNullOrEmpty(language))
            {
                // The trailing comma separates the language-specific list from the general list.
                // If a setting is missing, an empty entry results, and it simply matches no font.
                fonts += P5IManager.Instance.Value(settingsBaseName + "." + language) + ",";
            }

            // append the language-less font as well
            fonts += P5IManager.Instance.Value(settingsBaseName);

            // split the lookup string so we can search one string at a time and convert it to lower case (insensitive search)
            string[] splitLookup = fonts.ToLowerInvariant().Split(",".ToCharArray());

            // open the font collection down here because we won't need it unless we keep going to easily return
            using (InstalledFontCollection installedFonts = new InstalledFontCollection())
            {
                // do the searching
                foreach (string value in splitLookup)
                {
                    FontFamily family = FindFontFamily(value, installedFonts);
                    if (family != null)
                    {
                        return family;
                    }
                }
            }

            // Nothing matches, use the sans serif default
            return FontFamily.GenericSansSerif;
        }

        /// <summary>
        /// Find the font from the specified collection
        /// </summary>
        /// <param name="lowerCaseName">Font to search for - already lower case</param>
        /// <param name="fontCollection">collection to find in</param>
        /// <returns>RETURNS: null if not found, found FontFamily if found</returns>
        private static FontFamily FindFontFamily(string lowerCaseName, InstalledFontCollection fontCollection)
        {
            foreach(FontFamily family in fontCollection.Families)
            {
                if (lowerCaseName == family.Name.ToLowerInvariant())
                {
                    return family;
                }
            }

            return null;
        }

        /// <summary>
        /// Helper to create a font from a P5I style string, the fontStyle parameter comes from the P5I
        /// </summary>
        public static Font CreateFont(FontFamily fontFamily, string style)
        {
            return CreateFont(fontFamily, style, 0, null);
        }

        /// <summary>
        /// Helper to create a font from a P5I style string, the fontStyle parameter comes from the P5I. This API allows
        /// you to set the size of the default font
        /// </summary>
        public static Font CreateFont(FontFamily fontFamily, string style, float sizeAdjust)
        {
            return CreateFont(fontFamily, style, sizeAdjust, null);
        }

        /// <summary>
        /// Helper to create a font from a P5I style string, the fontStyle parameter comes from the P5I. This API allows
        /// you to set the size of the default font and add a style to it. The source of the style string must come
        /// from an AI resource such as a P5I file, the P5I file should also define the styleOverride setting.
        /// 
        /// This override will not work on fonts that are defined as Italic or Bold since this function is using the GDI+
        /// default font creation method.
        /// </summary>
        /// <returns>RETURNS: newly created font</returns>
        public static Font CreateFont(FontFamily fontFamily, string style, float sizeAdjust, FontStyle? styleOverride)
        {
            float size;
            FontStyle fontStyle;

            ParseStyleString(style, out size, out fontStyle);

            // The override replaces the parsed style entirely rather than adding to it. sizeAdjust
            // is added to the parsed size, for example "10 bold" with 2 gives 12pt.
            return new Font(fontFamily, size + sizeAdjust, styleOverride.HasValue ? styleOverride.Value : fontStyle);
        }

        /// <summary>
        /// Parse the P5i style string into the font style
        /// </summary>
        private static void ParseStyleString(string style, out float size, out FontStyle fontStyle)
        {
            // set the default return values, these come from the .NET framework default if there are no values in the string
            size = 10;
            fontStyle = FontStyle.Regular;

            // this is how the UI actually returns the information
            string[] split = style.Split(" ,".ToCharArray());

            // parse the string and put it together - there may be more than one valid style in there 
            foreach (string item in split)
            {
                string tempItem = item.Trim();
                if(tempItem == "")
                {
                    continue;
                }

                if(Char.IsDigit(tempItem[0]))
                {
                    // it's the font size; one that doesn't parse keeps the default
                    float parsed;
                    if (float.TryParse(tempItem, out parsed))
                    {
                        size = parsed;
                    }
                }
                else
                {
                    // it should be a font style, if it's not, just move along
                    try
                    {
                        // Styles are OR-ed together, so "Bold Italic" gives both. Unknown words
                        // are ignored.
                        fontStyle |=
                            (FontStyle)Enum.Parse(typeof(FontStyle), tempItem, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Converts a setting value into a color, either a known color name or a hexadecimal RGB value.
        /// Unparseable values give black.
        /// </summary>
        public static Color ColorFromString(string value)
        {
            // Named colours are tried first. Failing that, the first six characters are read as
            // hex RGB with full alpha, so "FF8000xyz" gives orange. A null or short string ends in
            // black.
            Color ret = Color.FromName(AutoCorrectSettingValue(value) ?? "");
            if (ret.IsKnownColor)
            {
                return ret;
            }
            
            try
            {
                ret = Color.FromArgb(Convert.ToInt32(
                            "FF" + AutoCorrectSettingValue(value).Substring(0, 6),
                            16));
            }
            catch
            {
                ret = Color.Black;
            }

            return ret;
        }
        /// <summary>
        /// This is an internal helper function for internally set values.  We don't want to be parsing error strings
        /// so we autocorrect some to give us predictable results.
        /// </summary>
        private static string AutoCorrectSettingValue(string value)
        {
            // These exact uppercase markers map to null and the empty string, which then fall
            // through to black in ColorFromString.
            if (value == "NULL")
            {
                return null;
            }

            if (value == "EMPTY")
            {
                return "";
            }
            
            return value;
        }

        /// <summary>
        /// When using data that may contain RTL or otherwise bi-directional text, it is necessary to re-stablish the directionality of
        /// the string. References to HTML 5: http://www.w3.org/TR/html5/dom.html#the-dir-attribute states that the bdi element
        /// should be used to indicate directionality of "foreign text". Alternatively you can use Unicode formatting codes
        /// found here http://www.unicode.org/versions/Unicode6.2.0/ch02.pdf (listed on page 63).
        /// When putting data inside of parentheses, the RIGHT-TO-LEFT MARK (RTL) can be placed before or after the text and LEFT TO
        /// RIGHT marks can be used in other situations.
        /// </summary>
        /// <param name="rtl">true if the text is displayed right to left</param>
        /// <param name="text">String that may contain RTL or bi-directional text</param>
        /// <returns>RETURNS: string containing formatted RTL marks for display in full dialogs</returns>
        public static string GetRtlFormatted(bool rtl, string text)
        {
            // Each bracket is wrapped on both sides with RLM (U+200F) for right-to-left text, or
            // LRM (U+200E) otherwise. This keeps parentheses attached in the right direction.
            return rtl ? text.Replace("(", "\u200F(\u200F").Replace(")", "\u200F)\u200F") : text.Replace("(", "\u200E(\u200E").Replace(")", "\u200E)\u200E");
        }
    }
}
