using System;
using System.Security.Cryptography;
using System.IO;

using BrandingExtension;

namespace Updater
{
    public partial class SignatureValidator
    {
        /// <summary>
        /// Built once per validator from the PEM public key and reused for every file this instance
        /// checks.
        /// </summary>
        private RSACryptoServiceProvider publicRsa;
        public SignatureValidator()
        {
            publicRsa = RsaProviderFromPublicKeyInPemFile();
        }

//        Also ensure that the signature (created with the corresponding private key, the SHA256 of the file, and the OID for sha256 to implement 
//            the "Direct Digital Signature" / "Digital Sign-Only Signature" Implementation described in section 8.2.1. of RFC 3447) is correct.
        public bool VerifySignature(string fileName)
        {
            // Stays false when the .sig file is absent or any read or verify step throws, so
            // callers see no difference between an unsigned, unreadable or tampered file.
            bool retval = false;
            try
            {
                // The detached signature must sit beside the file with ".sig" appended, e.g.
                // "pkg.zip" needs "pkg.zip.sig".
                string sigFileName = fileName + ".sig";
                if (File.Exists(sigFileName))
                {
                    retval = publicRsa.VerifyData(File.ReadAllBytes(fileName),
                        CryptoConfig.MapNameToOID("SHA256"), File.ReadAllBytes(sigFileName));
                }
            }
            catch (Exception)
            {
                // no logging.
            }
            return retval;
        }
    }
}
