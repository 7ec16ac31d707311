/*
 * Runs a validation and then an update with no server listening, and expects both to end with the
 * NoInternet code and a failing validation report. Console output from both runs is captured, and
 * the console is restored in finally even if Run throws.
 */
using System;
using System.IO;
using System.Xml;
using appupdatercore.controllers;
using appupdaterrules;
using Xunit;

namespace appupdater.tests
{
    /// <summary>
    /// Outside the server's collection, so nothing listens on the shipped URLs.
    /// </summary>
    public class NoInternetTests
    {
        [Fact]
        public void ValidateAndUpdateRunEndWithNoInternetWhenNothingListens()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            int validate;
            int update;
            try
            {
                validate = ApplicationController.Instance.Run(new string[] { "-validate" });
                update = ApplicationController.Instance.Run(new string[] { "-bid=SOME-ID" });
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal((int)PcdExitCode.NoInternet, validate);
            Assert.Equal((int)PcdExitCode.NoInternet, update);
            string text = output.ToString();
            XmlDocument report = new XmlDocument();
            // Only the text up to the first closing infrastructure tag, which is the validation
            // report, is parsed, because output from the update run may follow it.
            report.LoadXml(text.Substring(0, text.IndexOf("</infrastructure>") + "</infrastructure>".Length));
            Assert.Equal("FAIL", report.DocumentElement.GetAttribute("result"));
            Assert.Equal("No Internet", report.SelectSingleNode("/infrastructure/protectedPublicKey/error/@message").Value);
        }
    }
}
