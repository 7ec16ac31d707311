using System;
using System.Security.Cryptography;

namespace appupdatercommon.utilities
{
    public class SignatureUtility
    {
        private SignatureUtility()
        {
        }

        /// <summary>
        /// True when the Base64 SHA-256 of the data equals the signature.
        /// </summary>
        public static bool ValidateFileHash(byte[] data, string signature)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(data)) == signature;
            }
        }
    }
}
