using System;
using System.IO;
using System.Xml;
using standin;
using appupdatercore.managers;
using appupdaterrules;
using Xunit;

namespace appupdater.tests
{
    public class ValidateTests : ServerTestBase
    {
        public ValidateTests(ServerFixture fixture)
            : base(fixture)
        {
        }

        [Fact]
        public void ValidatePassesAgainstTheServer()
        {
            Assert.Equal(0, Run("-validate", "-executerules"));

            XmlDocument report = Report();
            Assert.Equal("PASS", report.DocumentElement.GetAttribute("result"));
            Assert.Null(report.SelectSingleNode("//error"));
            // With no overriding option, the key comes from the server's default publickey.xml.
            Assert.Equal(Server.BaseUrl + "publickey.xml", report.SelectSingleNode("/infrastructure/protectedPublicKey/@url").Value);
            XmlNode from = report.SelectSingleNode("/infrastructure/masterRecord/updatePaths/from[@bdid='APP-1.0']");
            Assert.Equal(2, from.SelectNodes("to").Count);
            // Two update paths and six chunks are listed for APP-1.0 when chunks are checked.
            Assert.Equal(6, from.SelectNodes("chunk").Count);
            Assert.Equal("StandInRules.PassingRule", report.SelectSingleNode("/infrastructure/rules/rule/@className").Value);
        }

        [Fact]
        public void ValidateOptionsSkipChunksAndOverrideUrls()
        {
            // Copies of the default key and master record at other paths let the test see that the
            // URL options are used.
            Server.Put("other/key.xml", Server.GetText("publickey.xml"));
            Server.Put("other/master.xml", Server.GetText("master.xml"));

            Assert.Equal(0, Run("-validate", "-skip-chunks", "-publickeyurl=" + Server.BaseUrl + "other/key.xml", "-masterurl=" + Server.BaseUrl + "other/master.xml"));

            XmlDocument report = Report();
            Assert.Equal(Server.BaseUrl + "other/key.xml", report.SelectSingleNode("/infrastructure/protectedPublicKey/@url").Value);
            Assert.Equal(Server.BaseUrl + "other/master.xml", report.SelectSingleNode("/infrastructure/masterRecord/@url").Value);
            Assert.Equal(2, report.SelectNodes("//to").Count);
            // -skip-chunks drops chunk nodes from the report and never requests a chunk, while the
            // update paths are still listed.
            Assert.Empty(report.SelectNodes("//chunk"));
            Assert.Equal(0, Server.Hits("chunks/APP-1.0/APP-1.0-update.exe.0"));
        }

        [Theory]
        [InlineData("key407", PcdExitCode.Proxy407, "protectedPublicKey", "407 Download Error")]
        [InlineData("notAKey", PcdExitCode.InvalidPublicKeyFormat, "protectedPublicKey", "Invalid Public Key Format")]
        [InlineData("masterSignature", PcdExitCode.InvalidMasterSignature, "masterRecord", "Invalid Signature")]
        [InlineData("appSpecific404", PcdExitCode.DownloadException, "masterRecord/updatePaths/from", "Appspecific url does not exist")]
        [InlineData("badChunk", PcdExitCode.UpdateNotFound, "masterRecord/updatePaths/from/chunk", "Validation failed")]
        [InlineData("ruleMasterSignature", PcdExitCode.InvalidRuleMasterRecordSignature, "rules", "Invalid rule master record signature")]
        [InlineData("ruleHash", PcdExitCode.InvalidRuleRecordSignature, "rules/rule", "Invalid signature")]
        [InlineData("failingRule", PcdExitCode.RuleExecutionFailure, "rules/rule", "Execution error")]
        public void ValidateReportsEachFailureInItsNodeWithItsCode(string failure, PcdExitCode code, string node, string message)
        {
            // Each case changes one file or status on the server before the run.
            switch (failure)
            {
                case "key407":
                    // A 407 status, the HTTP proxy authentication request, is reported as
                    // Proxy407.
                    Server.SetStatus("publickey.xml", 407);
                    break;
                case "notAKey":
                    Server.Put("publickey.xml", "<html>not a key</html>");
                    break;
                case "masterSignature":
                    // Editing the master record without re-signing it breaks its signature.
                    Server.Put("master.xml", Server.GetText("master.xml").Replace("apps/APP-1.0.xml", "apps/OTHER.xml"));
                    break;
                case "appSpecific404":
                    Server.SetStatus("apps/APP-1.0.xml", 404);
                    break;
                case "badChunk":
                    // Zeros served for chunk 1 fail its hash, which is reported as UpdateNotFound.
                    Server.Put("chunks/APP-1.0/APP-1.0-update.exe.1", new byte[UpdateServer.ChunkSize]);
                    break;
                case "ruleMasterSignature":
                    // The rule master is edited without re-signing, whereas the failingRule case
                    // re-signs it with Server.Sign so that its rules run.
                    Server.Put("rules/APP-1.0.xml", Server.GetText("rules/APP-1.0.xml").Replace("PassingRule", "FailingRule"));
                    break;
                case "ruleHash":
                    // Other bytes in place of the rule DLL no longer match its rule record.
                    Server.Put("rules/" + UpdateServer.RuleDll, new byte[] { 77, 90 });
                    break;
                case "failingRule":
                    Server.Put("rules/APP-1.0.xml", Server.Sign(Server.RuleMaster("StandInRules.PassingRule", 2, "StandInRules.FailingRule", 1)));
                    break;
            }

            Assert.Equal((int)code, Run("-validate", "-executerules"));

            XmlDocument report = Report();
            Assert.Equal("FAIL", report.DocumentElement.GetAttribute("result"));
            // The node path says where each failure is reported: an error element under the step
            // that failed.
            Assert.Equal(message, report.SelectSingleNode("/infrastructure/" + node + "/error/@message").Value);
            if (failure == "failingRule")
            {
                // The rules are listed and run in their Order, so the failing one comes first.
                Assert.Equal("StandInRules.FailingRule", report.SelectSingleNode("/infrastructure/rules/rule[1]/@className").Value);
                // The passing rule, listed second, carries no error.
                Assert.Null(report.SelectSingleNode("/infrastructure/rules/rule[2]/error"));
            }
        }

        [Fact]
        public void CleanupDeletesOldDownloadsButKeepsPatchFoldersOfTheRequest()
        {
            // Ten days back counts as old for cleanup, while files written now are kept.
            DateTime old = DateTime.UtcNow.AddDays(-10);
            string oldFile = UpdateFolder + "Binaries/old.exe";
            string newFile = UpdateFolder + "Binaries/new.exe";
            string oldFolder = UpdateFolder + "Billboards/old-update";
            string requestFolder = UpdateFolder + "Rules/APP-1.0-update";
            Directory.CreateDirectory(oldFolder);
            Directory.CreateDirectory(requestFolder);
            Directory.CreateDirectory(UpdateFolder + "Binaries");
            File.WriteAllText(oldFile, "old");
            File.WriteAllText(newFile, "new");
            File.SetLastWriteTimeUtc(oldFile, old);
            Directory.SetLastWriteTimeUtc(oldFolder, old);

            Assert.Equal(0, Run("-validate", "-skip-chunks"));

            Assert.False(File.Exists(oldFile));
            Assert.False(Directory.Exists(oldFolder));
            Assert.True(File.Exists(newFile));

            // The request now holds APP-1.0's records, so its old patch folder is kept.
            Directory.SetLastWriteTimeUtc(requestFolder, old);
            // The old Billboards folder is created again so the direct call has something to
            // remove next to the kept request folder.
            Directory.CreateDirectory(oldFolder);
            Directory.SetLastWriteTimeUtc(oldFolder, old);
            BuildUpdateManager.CleanOrphanedDownloads();
            Assert.True(Directory.Exists(requestFolder));
            Assert.False(Directory.Exists(oldFolder));
        }
    }
}
