// Stand-in for the update server's rule DLL, compiled by the stand-in update server
// (stubs/UpdateServer.cs) against appupdater.exe. Each rule answers through XmlMessage, as the
// server's rules do.
using appupdaterrules;

namespace StandInRules
{
    public class PassingRule
    {
        public string Execute()
        {
            return XmlMessage.Serialize(new XmlData { pass = true });
        }
    }

    public class FailingRule
    {
        public string Execute()
        {
            return XmlMessage.Serialize(new XmlData { pass = false, errorCode = 17, urlFailureResolution = "https://support.example.com/rule-failed" });
        }
    }
}
