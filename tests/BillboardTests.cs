/*
 * Checks how an update run handles billboards. The build's billboard list is fetched, and only the
 * archives for the UI language are unpacked under the build's billboard folder. A bad archive, a
 * bad list signature or a missing list leaves the record with no billboards, while the patch still
 * installs.
 */
using System.IO;
using appupdatercore.controllers;
using appupdatercore.models;
using Xunit;

namespace appupdater.tests
{
    public class BillboardTests : ServerTestBase
    {
        private static readonly string Folder = UpdateFolder + "Billboards/APP-1.0-update/";

        public BillboardTests(ServerFixture fixture)
            : base(fixture)
        {
        }

        /// <summary>
        /// Reads the first build of the request left by the last Run, so it only has meaning after
        /// Run.
        /// </summary>
        private static BuildUpdateRecord Record
        {
            get
            {
                return ApplicationController.Instance.ExecutionRequest.Builds[0].UpdateRecord;
            }
        }

        [Fact]
        public void UpdateRunUnpacksTheBillboardsOfTheUiLanguage()
        {
            Assert.Equal(0, Run("-bid=APP-1.0"));

            Billboard billboard = Assert.Single(Record.Billboards);
            Assert.Equal("en", billboard.Language);
            Assert.Equal("<html><body>APP-1.0 en</body></html>", File.ReadAllText(Folder + "APP-1.0-en/index.html"));
            Assert.Contains("Billboard loaded: " + billboard.DownloadFolder, Output);
            // With "en-US" set by the base class, the French archive named in the server's list is
            // never unpacked.
            Assert.False(Directory.Exists(Folder + "APP-1.0-fr"));
        }

        [Theory]
        [InlineData("zipHash")]
        [InlineData("listSignature")]
        [InlineData("noList")]
        public void BadBillboardsAreSkippedAndTheRunGoesOn(string failure)
        {
            switch (failure)
            {
                case "zipHash":
                    // Bytes that don't match the hash listed for the English archive replace it on
                    // the server.
                    Server.Put("billboards/APP-1.0-en.zip", new byte[] { 80, 75, 5, 6 });
                    break;
                case "listSignature":
                    // Renaming an entry in the list without re-signing it breaks the list's
                    // signature.
                    Server.Put("billboards/APP-1.0.xml", Server.GetText("billboards/APP-1.0.xml").Replace("APP-1.0-fr.zip", "APP-1.0-en.zip"));
                    break;
                case "noList":
                    Server.SetStatus("billboards/APP-1.0.xml", 404);
                    break;
            }

            Assert.Equal(0, Run("-bid=APP-1.0"));

            Assert.Empty(Record.Billboards);
            Assert.False(File.Exists(Folder + "APP-1.0-en/APP-1.0-en.zip"));
            // The installer's .args file shows the run reached the install despite the billboard
            // failure.
            Assert.True(File.Exists(UpdateFolder + "Binaries/APP-1.0-update.exe.args"));
        }
    }
}
