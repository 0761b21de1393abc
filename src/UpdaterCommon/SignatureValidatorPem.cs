using System;
using System.IO;
using System.Security.Cryptography;

using BrandingExtension;

namespace Updater
{
    public partial class SignatureValidator
    {
        /// <summary>
        /// Reads the branding's PEM public key (an X.509 SubjectPublicKeyInfo holding an RSA key):
        /// SEQUENCE { SEQUENCE { OID, NULL }, BIT STRING { SEQUENCE { INTEGER modulus, INTEGER exponent } } }.
        /// </summary>
        private static RSACryptoServiceProvider RsaProviderFromPublicKeyInPemFile()
        {
            string pem = File.ReadAllText(Branding.PublicKeyFileName);
            const string header = "-----BEGIN PUBLIC KEY-----";
            int start = pem.IndexOf(header, StringComparison.Ordinal) + header.Length;
            int end = pem.IndexOf("-----END PUBLIC KEY-----", start, StringComparison.Ordinal);
            byte[] der = Convert.FromBase64String(pem.Substring(start, end - start));

            int position = 0;
            ReadDerHeader(der, ref position, 0x30);                         // SubjectPublicKeyInfo
            int algorithmLength = ReadDerHeader(der, ref position, 0x30);
            position += algorithmLength;                                    // skip the algorithm
            ReadDerHeader(der, ref position, 0x03);                         // the key, as a bit string
            position++;                                                     // its count of unused bits
            ReadDerHeader(der, ref position, 0x30);                         // RSAPublicKey
            RSAParameters parameters = new RSAParameters();
            parameters.Modulus = ReadDerInteger(der, ref position);
            parameters.Exponent = ReadDerInteger(der, ref position);

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
            rsa.ImportParameters(parameters);
            return rsa;
        }

        /// <summary>
        /// Checks the tag at position, moves past the tag and length, and returns the length.
        /// </summary>
        private static int ReadDerHeader(byte[] der, ref int position, byte tag)
        {
            if (der[position++] != tag)
            {
                throw new CryptographicException("Unexpected element in the public key.");
            }
            int length = der[position++];
            if (length > 0x80)
            {
                int lengthBytes = length - 0x80;
                length = 0;
                while (lengthBytes-- > 0)
                {
                    length = (length << 8) | der[position++];
                }
            }
            return length;
        }

        /// <summary>
        /// An unsigned big-endian integer, without the zero byte that DER puts before a high bit.
        /// </summary>
        private static byte[] ReadDerInteger(byte[] der, ref int position)
        {
            int length = ReadDerHeader(der, ref position, 0x02);
            int skip = (length > 1 && der[position] == 0) ? 1 : 0;
            byte[] value = new byte[length - skip];
            Array.Copy(der, position + skip, value, 0, value.Length);
            position += length;
            return value;
        }
    }
}
