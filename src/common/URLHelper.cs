/*
 * Builds localized URLs, either by joining a base URL, a language and a file name, or by appending
 * the current language to a URL ending in displaylang=.
 */
using System.Security.Principal;
using System.Security.AccessControl;

using appupdatercore.utility;
using appupdatercore.controllers;
using System;
namespace appupdatercore.common // do not remove/change the namespace
{
    public class URLHelper
    {
        public static string LocalizedURL(string url, string lang, string fileName)
        {
            // No separator is added between url and lang, so "base/" + "en" + "help.htm" gives
            // "base/en/help.htm" only because url ends with a slash.
            return url + lang + "/" + fileName;
        }

        public static string LocalizedURL(string url)
        {
            // URLs without a trailing displaylang= come back unchanged.
            if(url.EndsWith("displaylang="))
            {
                return url + Language;
            }
            return url;
        }

        /// <summary>
        /// Returns the current formatted language
        /// </summary>
        public static string Language
        {
            get { return CustomerFileSupport.GetLanguage(ApplicationController.Instance.Settings.MyLanguage, false); }
        }
    }
}
