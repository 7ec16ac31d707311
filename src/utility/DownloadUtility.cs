using System.Net;
using System.Text;

namespace appupdatercore.utility
{
    /// <summary>
    /// How the program reaches the update server. A null Proxy means the system proxy with the
    /// current user's credentials, as ChunkedFileDownloader does.
    /// </summary>
    public class DownloadUtility
    {
        public IWebProxy Proxy { get; set; }

        public WebClient CreateWebClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            if (Proxy == null)
            {
                client.Proxy = WebRequest.GetSystemWebProxy();
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            else
            {
                client.Proxy = Proxy;
            }
            return client;
        }
    }
}
