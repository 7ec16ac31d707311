// Stand-in for the vendor's update server and its publishing side, which can't be had here. It
// makes an RSA key pair when it starts, serves the public key, and publishes for the build IDs it
// is given a signed master record, a signed app-specific record a build (one record for this
// machine's OS and "en", one for another OS), the patch in chunks with their SHA-256 hashes, a
// signed Rule_Master naming the rule DLL, and a signed Billboard_Master with zips for "en" and
// "fr". The patch is the stand-in installer and the rule DLL the stand-in rules, both compiled
// here from the sources in installer/ and rules/. A test may replace or remove a served file, or
// have a path answer a given HTTP status, before it runs the program.
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using appupdaterrules;
using Microsoft.CSharp;

namespace standin
{
    public class UpdateServer : IDisposable
    {
        public const int DefaultPort = 8642;
        public const int ChunkSize = 1024;
        public const string RuleDll = "StandInRules.dll";

        private readonly HttpListener _listener = new HttpListener();
        private readonly RSA _key = RSA.Create();
        private readonly object _lock = new object();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, int> _statuses = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _hits = new Dictionary<string, int>();
        private readonly Dictionary<bool, byte[]> _installers = new Dictionary<bool, byte[]>();
        private readonly byte[] _ruleDll;

        public string BaseUrl { get; private set; }

        public UpdateServer(int port, params string[] buildIds)
        {
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _key.KeySize = 2048;
            _ruleDll = Compile("StandInRules.cs", false, false);
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            Publish(buildIds);
        }

        public string PublicKey
        {
            get
            {
                return _key.ToXmlString(false);
            }
        }

        public static string PatchFilename(string buildId, bool zipPatch)
        {
            return buildId + "-update" + (zipPatch ? ".zip" : ".exe");
        }

        /// <summary>
        /// Drops every file, status and count, then publishes the key, the master record and each
        /// build afresh with its plain installer.
        /// </summary>
        public void Publish(params string[] buildIds)
        {
            lock (_lock)
            {
                _files.Clear();
                _statuses.Clear();
                _hits.Clear();
            }

            Put("publickey.xml", PublicKey);
            Put("rules/" + RuleDll, _ruleDll);
            XElement records = new XElement("RecordList");
            foreach (string id in buildIds)
            {
                records.Add(new XElement("Record", new XElement("BuildID", id), new XElement("Url", BaseUrl + "apps/" + id + ".xml"), new XElement("Urgency", "")));
                PublishBuild(id, false, false);
            }
            Put("master.xml", Sign(new XElement("MasterUpdateRecord", records)));
        }

        /// <summary>
        /// Publishes one build's app-specific record, patch chunks, rules and billboards. A zip
        /// patch holds the installer as "&lt;patch name&gt;.exe".
        /// </summary>
        public void PublishBuild(string buildId, bool zipPatch, bool failingInstaller)
        {
            string patchName = PatchFilename(buildId, zipPatch);
            byte[] installer = Installer(failingInstaller);
            byte[] patch = zipPatch ? Zip(Path.GetFileNameWithoutExtension(patchName) + ".exe", installer) : installer;

            XElement chunks = new XElement("Chunks");
            for (int i = 0; i * ChunkSize < patch.Length; i++)
            {
                byte[] chunk = new byte[Math.Min(ChunkSize, patch.Length - i * ChunkSize)];
                Array.Copy(patch, i * ChunkSize, chunk, 0, chunk.Length);
                Put("chunks/" + buildId + "/" + patchName + "." + i, chunk);
                chunks.Add(new XElement("Chunk", new XElement("Size", chunk.Length), new XElement("Signature", Hash(chunk))));
            }

            appupdatercore.utility.OperatingSystem os = appupdatercore.utility.OperatingSystem.GetCurrentOperatingSystem();
            XElement applications = new XElement("Applications");
            foreach (string osName in new string[] { os.Platform + " " + os.MajorVersion + " " + os.Architecture, "Other 1 X86" })
            {
                applications.Add(new XElement("Application_Data",
                    new XElement("UpdateTo", buildId + "-update"),
                    new XElement("OperatingSystem", osName),
                    new XElement("Languages", "en"),
                    new XElement("PatchFilename", patchName),
                    new XElement("FileSize", patch.Length),
                    new XElement("ChunkSize", ChunkSize),
                    new XElement("ChunksUrl", BaseUrl + "chunks/" + buildId + "/"),
                    new XElement("Signature", Hash(patch)),
                    chunks,
                    new XElement("RulesUrl", BaseUrl + "rules/" + buildId + ".xml"),
                    new XElement("BillboardsUrl", BaseUrl + "billboards/" + buildId + ".xml")));
            }
            Put("apps/" + buildId + ".xml", Sign(new XElement("Application_Update", applications)));

            Put("rules/" + buildId + ".xml", Sign(RuleMaster("StandInRules.PassingRule", 1)));

            XElement billboards = new XElement("billboards");
            foreach (string language in new string[] { "en", "fr" })
            {
                byte[] zip = Zip("index.html", Encoding.UTF8.GetBytes("<html><body>" + buildId + " " + language + "</body></html>"));
                string zipPath = "billboards/" + buildId + "-" + language + ".zip";
                Put(zipPath, zip);
                billboards.Add(new XElement("Billboard_Info", new XElement("Language", language), new XElement("ZipUrl", BaseUrl + zipPath), new XElement("Signature", Hash(zip))));
            }
            Put("billboards/" + buildId + ".xml", Sign(new XElement("Billboard_Master", billboards)));
        }

        /// <summary>
        /// A Rule_Master listing the given classes of the rule DLL, each followed by its Order.
        /// </summary>
        public XElement RuleMaster(params object[] classesAndOrders)
        {
            XElement rules = new XElement("Rules");
            for (int i = 0; i + 1 < classesAndOrders.Length; i += 2)
            {
                rules.Add(new XElement("Rule",
                    new XElement("Url", BaseUrl + "rules/" + RuleDll),
                    new XElement("ClassName", classesAndOrders[i]),
                    new XElement("DllName", RuleDll),
                    new XElement("Signature", Hash(_ruleDll)),
                    new XElement("Order", classesAndOrders[i + 1])));
            }
            return new XElement("Rule_Master", rules);
        }

        public void Put(string path, byte[] data)
        {
            lock (_lock)
            {
                _files[path] = data;
            }
        }

        public void Put(string path, string text)
        {
            Put(path, Encoding.UTF8.GetBytes(text));
        }

        public string GetText(string path)
        {
            lock (_lock)
            {
                return Encoding.UTF8.GetString(_files[path]);
            }
        }

        public void Remove(string path)
        {
            lock (_lock)
            {
                _files.Remove(path);
            }
        }

        /// <summary>
        /// The path answers this status, with no body, until the next Publish.
        /// </summary>
        public void SetStatus(string path, int status)
        {
            lock (_lock)
            {
                _statuses[path] = status;
            }
        }

        public int Hits(string path)
        {
            lock (_lock)
            {
                int hits;
                return _hits.TryGetValue(path, out hits) ? hits : 0;
            }
        }

        /// <summary>
        /// Adds an enveloped XML-DSig signature over the whole document, made with the server's key.
        /// </summary>
        public string Sign(XElement document)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.LoadXml(document.ToString(SaveOptions.DisableFormatting));

            SignedXml signedXml = new SignedXml(doc);
            signedXml.SigningKey = _key;
            Reference reference = new Reference("");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
            return doc.OuterXml;
        }

        public static string Hash(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(data));
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private byte[] Installer(bool failing)
        {
            lock (_installers)
            {
                if (!_installers.ContainsKey(failing))
                {
                    _installers[failing] = Compile("StandInInstaller.cs", true, failing);
                }
                return _installers[failing];
            }
        }

        private static byte[] Zip(string entryName, byte[] content)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
                using (Stream entry = archive.CreateEntry(entryName).Open())
                {
                    entry.Write(content, 0, content.Length);
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Compiles one of the embedded stand-in sources with the C# compiler that CodeDom finds
        /// (mcs under Mono), against appupdater.exe, and returns the assembly's bytes.
        /// </summary>
        private static byte[] Compile(string resource, bool executable, bool fail)
        {
            string source;
            using (StreamReader reader = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream(resource)))
            {
                source = reader.ReadToEnd();
            }

            string folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                CompilerParameters parameters = new CompilerParameters(new string[] { typeof(XmlMessage).Assembly.Location })
                {
                    GenerateExecutable = executable,
                    OutputAssembly = Path.Combine(folder, Path.GetFileNameWithoutExtension(resource) + (executable ? ".exe" : ".dll")),
                    CompilerOptions = fail ? "/define:FAIL" : ""
                };
                using (CSharpCodeProvider provider = new CSharpCodeProvider())
                {
                    CompilerResults results = provider.CompileAssemblyFromSource(parameters, source);
                    if (results.Errors.HasErrors)
                    {
                        throw new InvalidOperationException("Compiling " + resource + " failed: " + results.Errors[0]);
                    }
                }
                return File.ReadAllBytes(parameters.OutputAssembly);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(Answer, context);
            }
        }

        private void Answer(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            string path = context.Request.Url.AbsolutePath.TrimStart('/');
            byte[] data = null;
            int status;
            lock (_lock)
            {
                _hits[path] = Hits(path) + 1;
                if (!_statuses.TryGetValue(path, out status))
                {
                    status = _files.TryGetValue(path, out data) ? 200 : 404;
                }
            }

            try
            {
                context.Response.StatusCode = status;
                if (data != null)
                {
                    context.Response.ContentLength64 = data.Length;
                    context.Response.OutputStream.Write(data, 0, data.Length);
                }
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }
    }
}
