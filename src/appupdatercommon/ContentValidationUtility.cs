/*
 * Static helpers that read the signer certificate from a signed file, check that its chain builds,
 * and look it up by thumbprint in a certificate store; failures come back as null or false, with a
 * log line.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using appupdatercore.utility;

namespace appupdatercommon.utilities
{
    /// <summary>
    /// Checks the Authenticode signature on an installer.
    /// </summary>
    public class ContentValidationUtility
    {
        private ContentValidationUtility()
        {
        }

        /// <summary>
        /// The signer's certificate, or null when the file is not signed.
        /// </summary>
        public static X509Certificate2 LoadCertificateFromSignedFile(string path)
        {
            try
            {
                // CreateFromSignedFile throws for an unsigned file, and the catch turns that into
                // null.
                return new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            }
            catch (Exception e)
            {
                Logger.Instance.Info("No certificate on " + path + ": " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// True when the file is signed and its signer's chain builds.
        /// </summary>
        public static bool VerifyCertificateOnFile(string path)
        {
            X509Certificate2 cert = LoadCertificateFromSignedFile(path);
            if (cert == null)
            {
                return false;
            }

            using (X509Chain chain = new X509Chain())
            {
                // Uses the default X509Chain policy, so the result depends on the machine's
                // trusted roots.
                return chain.Build(cert);
            }
        }

        public static bool FindCertificateInStore(string storeName, StoreLocation location, X509Certificate2 cert)
        {
            if (cert == null)
            {
                return false;
            }

            X509Store store = new X509Store(storeName, location);
            try
            {
                // OpenExistingOnly makes a missing store throw, which gives false instead of
                // creating the store.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // validOnly is false, so an expired or untrusted copy in the store still matches
                // by thumbprint.
                return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to search the " + location + "(" + storeName + ") cert store: " + e.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including the returns inside try.
                store.Close();
            }
        }
    }
}
