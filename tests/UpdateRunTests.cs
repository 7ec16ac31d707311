using System.IO;
using System.Linq;
using appupdatercore.controllers;
using appupdaterrules;
using Microsoft.Win32;
using standin;
using Xunit;

namespace appupdater.tests
{
    public class UpdateRunTests : ServerTestBase
    {
        private static readonly string Patch = UpdateFolder + "Binaries/APP-1.0-update.exe";

        public UpdateRunTests(ServerFixture fixture)
            : base(fixture)
        {
        }

        [Fact]
        public void UpdateRunChecksRunsRulesDownloadsAndInstalls()
        {
            int code = Run("-bid=APP-1.0", "-executerules", "-archiveupdates", "-notasks", "-noautolaunch", "-silent", "-parentid=42");

            Assert.Equal(0, code);
            // Each option maps to an installer switch: -notasks to /noschdtasks, -noautolaunch to
            // /NA, -silent to /noui, and -parentid=42 to /browserpid 42.
            Assert.Equal("/noschdtasks /NA /noui /browserpid 42", File.ReadAllText(Patch + ".args"));
            // With -archiveupdates the installed patch is moved to Archive, leaving only its .args
            // file in Binaries.
            Assert.False(File.Exists(Patch));
            Assert.True(File.Exists(UpdateFolder + "Archive/APP-1.0-update.exe"));
            Assert.True(File.Exists(UpdateFolder + "Rules/APP-1.0-update/" + UpdateServer.RuleDll));
        }

        [Fact]
        public void SecondRunFetchesOnlyTheChunksThatFailTheirHash()
        {
            byte[] first = Download("chunks/APP-1.0/APP-1.0-update.exe.0");
            Directory.CreateDirectory(UpdateFolder + "Binaries");
            // The local file holds the real first chunk followed by a chunk of zeros, so only
            // chunk 0 passes its hash.
            File.WriteAllBytes(Patch, first.Concat(new byte[UpdateServer.ChunkSize]).ToArray());

            // The count is taken after Download, which itself requested chunk 0, so the run must
            // add no hit.
            int hits = Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.0");

            Assert.Equal(0, Run("-bid=APP-1.0"));

            Assert.Equal(hits, Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.0"));
            // The zeroed chunk 1 and the missing chunk 2 are each fetched once.
            Assert.Equal(1, Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.1"));
            Assert.Equal(1, Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.2"));
            Assert.True(File.Exists(Patch + ".args"));
        }

        [Fact]
        public void ChunkThatNeverValidatesLeavesTheBuildUninstalled()
        {
            // The server now serves zeros for chunk 1 on every request, so its hash never matches.
            Server.Put("chunks/APP-1.0/APP-1.0-update.exe.1", new byte[UpdateServer.ChunkSize]);

            Assert.Equal((int)PcdExitCode.DownloadException, Run("-bid=APP-1.0"));

            Assert.False(ApplicationController.Instance.ExecutionRequest.Builds[0].UpdateRecord.ReadyToInstall);
            Assert.False(File.Exists(Patch + ".args"));
        }

        [Fact]
        public void ZipPatchIsUnzippedAndItsInstallerStarted()
        {
            Server.PublishBuild("APP-1.0", true, false);

            Assert.Equal(0, Run("-bid=APP-1.0", "-silent"));

            // The zip is unpacked into a folder named after it, the installer is started there,
            // and the zip is deleted.
            Assert.Equal("/noui", File.ReadAllText(UpdateFolder + "Binaries/APP-1.0-update/APP-1.0-update.exe.args"));
            Assert.False(File.Exists(UpdateFolder + "Binaries/APP-1.0-update.zip"));
        }

        [Fact]
        public void UnsignedInstallerIsRefusedWhenACertificateIsRequired()
        {
            Assert.Equal((int)PcdExitCode.InstallationFailure, Run("-bid=APP-1.0", "-requirepatchcertificatecheck"));

            Assert.False(File.Exists(Patch + ".args"));
            // The run stops before starting the installer and keeps the downloaded patch.
            Assert.True(File.Exists(Patch));
        }

        [Fact]
        public void FailedInstallEndsWithItsCodeOrAsksToRunAgain()
        {
            Server.PublishBuild("APP-1.0", false, true);

            Assert.Equal((int)PcdExitCode.InstallationFailure, Run("-bid=APP-1.0"));
            Assert.True(File.Exists(Patch + ".args"));
            Assert.True(File.Exists(Patch));
            // With -runagain, the same failed install returns RunAgain instead of
            // InstallationFailure.
            Assert.Equal((int)PcdExitCode.RunAgain, Run("-bid=APP-1.0", "-runagain"));
        }

        [Theory]
        [InlineData("Dell Inc.", "Latitude 7490", "/variant bc")]
        [InlineData("Dell Inc.", "Inspiron 15", "")]
        [InlineData("LENOVO", "Precision", "")]
        public void PluginVariantFollowsTheSmbiosSystemInformation(string manufacturer, string product, string arguments)
        {
            // A BIOS structure (type 0) with strings comes first and must be skipped.
            byte[] table = new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 0, 5, 0, 0, 1 }
                .Concat(System.Text.Encoding.ASCII.GetBytes("BIOS Vendor\0\0"))
                .Concat(new byte[] { 1, 8, 1, 0, 1, 2, 0, 0 })
                .Concat(System.Text.Encoding.ASCII.GetBytes(manufacturer + "\0" + product + "\0\0"))
                .Concat(new byte[] { 127, 4, 2, 0, 0, 0 }).ToArray();
            // Writing under HKLM needs the right to create this key; the finally block removes the
            // whole mssmbios key again.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\mssmbios\\Data"))
            {
                key.SetValue("SMBiosData", table, RegistryValueKind.Binary);
            }
            try
            {
                Assert.Equal(0, Run("-bid=APP-1.0", "-plugin"));
                // Only the Dell Latitude model yields a variant; another Dell model or another
                // manufacturer yields no arguments.
                Assert.Equal(arguments, File.ReadAllText(Patch + ".args"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\mssmbios");
            }
        }

        [Fact]
        public void BuildWithoutItsOwnRecordFallsBackToTheHint()
        {
            Server.Publish("APP");

            Assert.Equal(0, Run("-bid=APP-0.9"));

            // APP-0.9 has no record of its own, so the build's update URL falls back to APP's
            // record.
            Assert.Equal(Server.BaseUrl + "apps/APP.xml", ApplicationController.Instance.ExecutionRequest.Builds[0].UpdateUrl);
            Assert.True(File.Exists(UpdateFolder + "Binaries/APP-update.exe.args"));
        }

        [Fact]
        public void NoRecordForThisLanguageEndsWithUpdateNotFound()
        {
            ApplicationController.Instance.Settings.MyLanguage = "de-DE";

            Assert.Equal((int)PcdExitCode.UpdateNotFound, Run("-bid=APP-1.0"));

            // No Binaries folder means nothing was downloaded.
            Assert.False(Directory.Exists(UpdateFolder + "Binaries"));
        }

        [Fact]
        public void FirstFailingRuleInOrderEndsTheRunBeforeTheDownload()
        {
            // The re-signed rule master passes its signature check, so the run reaches the rules
            // themselves.
            Server.Put("rules/APP-1.0.xml", Server.Sign(Server.RuleMaster("StandInRules.PassingRule", 2, "StandInRules.FailingRule", 1)));

            Assert.Equal((int)PcdExitCode.RuleExecutionFailure, Run("-bid=APP-1.0", "-executerules"));

            Assert.Contains("RuleExecutionFailure: https://support.example.com/rule-failed", Output);
            // No hit on the first chunk shows the run ended before the download.
            Assert.Equal(0, Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.0"));
        }
    }
}
