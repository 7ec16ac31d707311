/*
 * Unit tests for helpers that need no server: fonts, colours and right-to-left marks from
 * LookAndFeelManager, quoting and size formatting, localized URLs, XmlData serialization, and the
 * asynchronous lifecycle of ApplicationWorkerBase. The constructor sets the UI language to "en-US"
 * before each test, because several helpers read it from the shared ApplicationController settings
 * and some tests change it. Worker and RunAsync drive one worker through repeated runs, a
 * cancellation, an exception and disposal.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using appupdatercore.applicationworkers;
using appupdatercore.common;
using appupdatercore.controllers;
using appupdatercore.utility;
using appupdaterrules;
using Xunit;

namespace appupdater.tests
{
    public class HelperTests
    {
        public HelperTests()
        {
            ApplicationController.Instance.Settings.MyLanguage = "en-US";
        }

        [Fact]
        public void LookAndFeelManagerFollowsTheSettingsAndStyleStrings()
        {
            Assert.Equal("DejaVu Sans", LookAndFeelManager.FindInstalledFontFamily("font.default").Name);
            Assert.Equal(FontFamily.GenericSansSerif.Name, LookAndFeelManager.FindInstalledFontFamily("font.missing").Name);
            ApplicationController.Instance.Settings.MyLanguage = "ja-JP";
            // The same style key resolves to another family once the language is Japanese, so the
            // font follows the UI language.
            Assert.Equal("DejaVu Serif", LookAndFeelManager.FindInstalledFontFamily("font.default").Name);

            FontFamily family = new FontFamily("DejaVu Sans");
            Font font = LookAndFeelManager.CreateFont(family, "12, Bold Italic", 2);
            // The offset is added to the parsed size: 12 + 2 gives 14.
            Assert.Equal(14, font.Size);
            Assert.Equal(FontStyle.Bold | FontStyle.Italic, font.Style);
            Assert.Equal(10, LookAndFeelManager.CreateFont(family, "").Size);
            // An empty string or a size with a unit suffix falls back to 10.
            Assert.Equal(10, LookAndFeelManager.CreateFont(family, "12pt").Size);
            // A style that is passed in replaces the one in the string, so Bold is dropped and
            // only Underline remains.
            Assert.Equal(FontStyle.Underline, LookAndFeelManager.CreateFont(family, "9 Bold", 0, FontStyle.Underline).Style);

            Assert.Equal(Color.Red, LookAndFeelManager.ColorFromString("Red"));
            // Only the first six hex digits are read, as red, green and blue with full alpha: FF,
            // 80, 00 give 255, 128, 0.
            Assert.Equal(Color.FromArgb(255, 255, 128, 0), LookAndFeelManager.ColorFromString("FF8000xyz"));
            foreach (string black in new string[] { "NULL", "EMPTY", "F80" })
            {
                Assert.Equal(Color.Black, LookAndFeelManager.ColorFromString(black));
            }

            // Each parenthesis gets a right-to-left mark (U+200F) on both sides; with false, the
            // left-to-right mark U+200E is used instead.
            Assert.Equal("a\u200F(\u200Fb\u200F)\u200F", LookAndFeelManager.GetRtlFormatted(true, "a(b)"));
            Assert.Equal("a\u200E(\u200Eb\u200E)\u200E", LookAndFeelManager.GetRtlFormatted(false, "a(b)"));
        }

        [Fact]
        public void FormatStringHelperQuotesItemsAndNamesTheUnit()
        {
            // Items containing a space or a quote are wrapped in quotes, with inner quotes escaped
            // by a backslash, and the separator goes between items.
            Assert.Equal("a \"b c\" \"x\\\"y\"", FormatStringHelper.ExtractStringArray(new string[] { "a", "b c", "x\"y" }, " "));
            Assert.Equal("ab", FormatStringHelper.ExtractStringArray(new string[] { "a", "b" }));
            // The test pins down that a null item throws NullReferenceException.
            Assert.Throws<NullReferenceException>(() => FormatStringHelper.ExtractStringArray(new string[] { null }));

            // 2,500,000 bytes give 2.5 MB, so a megabyte is taken as 1,000,000. Building the
            // expected text with string.Format keeps the current culture's decimal separator.
            Assert.Equal(string.Format("{0:F1} MB", 2.5), FormatStringHelper.FormatKBorMB(2500000));
            Assert.Equal(string.Format("{0:F1} KB", 0.0), FormatStringHelper.FormatKBorMB(0));
        }

        [Fact]
        public void UrlHelperAppendsTheUiLanguageOnlyToDisplaylang()
        {
            ApplicationController.Instance.Settings.MyLanguage = "fr-FR";

            // Only an empty displaylang value gets the two-letter language, "fr" from "fr-FR";
            // other parameters are left as they are.
            Assert.Equal("http://h/p?displaylang=fr", URLHelper.LocalizedURL("http://h/p?displaylang="));
            Assert.Equal("http://h/p?lang=", URLHelper.LocalizedURL("http://h/p?lang="));
            Assert.Equal("http://h/de/a.html", URLHelper.LocalizedURL("http://h/", "de", "a.html"));
        }

        [Fact]
        public void XmlMessageRoundTripsXmlData()
        {
            XmlData data = XmlMessage.Deserialize(XmlMessage.Serialize(new XmlData { errorCode = 7, pass = true, urlFailureResolution = "u" }));

            Assert.Equal(7, data.errorCode);
            Assert.True(data.pass);
            Assert.Equal("u", data.urlFailureResolution);
            // A root other than XmlData's makes Deserialize throw InvalidOperationException or a
            // type derived from it.
            Assert.ThrowsAny<InvalidOperationException>(() => XmlMessage.Deserialize("<other/>"));
        }

        private class Worker : ApplicationWorkerBase
        {
            public int Runs;
            public bool Throw;

            protected override void DoWork(object sender, DoWorkEventArgs e)
            {
                Interlocked.Increment(ref Runs);
                ReportProgress(50, "half");
                // A non-null argument keeps the worker busy until cancellation is requested, which
                // lets the test observe IsWorkingAsync.
                while (e.Argument != null && !CancellationPending)
                {
                    Thread.Sleep(10);
                }
                if (Throw)
                {
                    throw new InvalidOperationException("boom");
                }
                e.Result = new ApplicationWorkerResult(PcdExitCode.Success, "done");
            }
        }

        private static RunWorkerCompletedEventArgs RunAsync(Worker worker, object argument, Action<Worker> whileRunning)
        {
            RunWorkerCompletedEventArgs completed = null;
            object progressSender = null;
            // Handlers are added on each call, so these stay attached to later runs too.
            ManualResetEvent progress = new ManualResetEvent(false);
            ManualResetEvent done = new ManualResetEvent(false);
            worker.BeginAsync(argument, (s, e) =>
            {
                progressSender = s;
                progress.Set();
            }, (s, e) =>
            {
                Assert.Same(worker, s);
                completed = e;
                done.Set();
            });
            whileRunning(worker);
            // The && skips the progress wait when completion times out; each wait allows five
            // seconds.
            Assert.True(done.WaitOne(5000) && progress.WaitOne(5000));
            Assert.Same(worker, progressSender);
            return completed;
        }

        [Fact]
        public void ApplicationWorkerBaseRunsAsyncCancelsAndDisposes()
        {
            Worker worker = new Worker();
            Assert.Equal("done", ((ApplicationWorkerResult)RunAsync(worker, null, w => { }).Result).Message);
            RunAsync(worker, null, w => { });
            Assert.Equal(2, worker.Runs);

            // DoWork never sets e.Cancel, so a cancelled run still completes with Cancelled false.
            Assert.False(RunAsync(worker, "wait", w =>
            {
                Assert.True(w.IsWorkingAsync);
                w.CancelAsync();
            }).Cancelled);

            worker.Throw = true;
            Assert.Equal("boom", RunAsync(worker, null, w => { }).Error.Message);

            // Dispose is called twice, with CancelAsync between the calls, and the test expects
            // none of them to throw.
            worker.Dispose();
            Assert.False(worker.IsWorkingAsync);
            worker.CancelAsync();
            worker.Dispose();
        }
    }
}
