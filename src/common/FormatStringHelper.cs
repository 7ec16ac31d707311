/*
 * Static text helpers: joining strings with command-line style quoting, and showing a byte count
 * in megabytes with a localized unit suffix.
 */
using System;
using System.Text;
using appupdatercore.utility;

namespace appupdatercore.common
{
    public class FormatStringHelper
    {
        public static string ExtractStringArray(string[] array)
        {
            return ExtractStringArray(array, "");
        }

        /// <summary>
        /// Items containing a double quote have each quote backslash-escaped and the whole item
        /// quoted. Items with whitespace are only quoted, and others are added as is. E.g. a b and
        /// c joined with a space give "a b" c. A null array or item throws NullReferenceException.
        /// </summary>
        public static string ExtractStringArray(string[] array, string delim)
        {
            StringBuilder buffer = new StringBuilder();
            bool first = true;
            foreach (string item in array)
            {
                if (!first)
                {
                    buffer.Append(delim);
                }
                if (item.Contains("\""))
                {
                    //if the string has a quote in it we replace it with a \" cause that is the proper way to format
                    buffer.Append("\"" + item.Replace("\"", "\\\"") + "\"");
                }
                else 
                if (item.IndexOfAny(" \t\r\n".ToCharArray()) >= 0)
                {
                    //if the string has a space in it we quote it.
                    buffer.Append("\"" + item + "\"");
                }
                else
                {
                    buffer.Append(item);
                }
                first = false;
            }
            return buffer.ToString();
        }

        public static string FormatKBorMB(long bytes)
        {
            string kb = P5PManager.Instance.Value("kb");
            string mb = P5PManager.Instance.Value("mb");

            // Divides by 1,000,000 and formats one decimal in the current culture, e.g. 1,500,000
            // bytes gives "1.5 " followed by a unit text.
            double fSize = Convert.ToDouble(bytes) / (1000 * 1000);
            string returnValue = String.Format("{0:F1} ", fSize);
            
            if (fSize > 0)
            {
                returnValue += mb;
            }
            else
            {
                returnValue += kb;
            }

            return returnValue;
        }
    }
}
