/*
 * Checks shared library pieces in-process. It checks the package signature check against the
 * package built in the output folder, equality of plain pairs and of pairs holding SecureString
 * values, and resource lookup with its fallback.
 */
using System.IO;
using System.Security;
using Matrox;
using Xunit;

namespace Updater.Tests
{
    public class SharedTests
    {
        [Fact]
        public void SignatureCheckAcceptsOnlyTheSignedPackage()
        {
            string package = Path.Combine(TestEnvironment.Build, "Firmware.zip");
            Assert.True(new SignatureValidator().VerifySignature(package));

            // The copy has the same bytes but no signature beside it. Any .sig left by an earlier
            // run is deleted, so this case really tests a missing signature.
            string copy = Path.Combine(Path.GetTempPath(), "Firmware-copy.zip");
            byte[] bytes = File.ReadAllBytes(package);
            File.WriteAllBytes(copy, bytes);
            File.Delete(copy + ".sig");
            Assert.False(new SignatureValidator().VerifySignature(copy));

            // Now one bit of byte 10 is flipped and the genuine signature is copied in, so the
            // content is the only difference.
            bytes[10] ^= 1;
            File.WriteAllBytes(copy, bytes);
            File.Copy(package + ".sig", copy + ".sig", true);
            Assert.False(new SignatureValidator().VerifySignature(copy));
        }

        [Fact]
        public void PairsAreEqualByNameAndValue()
        {
            Assert.Equal(new NameValuePair("a", "1"), new NameValuePair("a", "1"));
            Assert.NotEqual(new NameValuePair("a", "1"), new NameValuePair("a", "2"));
            Assert.NotEqual(new NameValuePair("a", "1"), new NameValuePair("b", "1"));

            Assert.Equal(new SecureNameValuePair("a", Secure("abc")), new SecureNameValuePair("a", Secure("abc")));
            Assert.NotEqual(new SecureNameValuePair("a", Secure("abc")), new SecureNameValuePair("a", Secure("abd")));
            // "abcd" starts with "abc", so this checks that a longer value is still not equal.
            Assert.NotEqual(new SecureNameValuePair("a", Secure("abc")), new SecureNameValuePair("a", Secure("abcd")));
            Assert.NotEqual(new SecureNameValuePair("a", Secure("abc")), new SecureNameValuePair("b", Secure("abc")));
        }

        [Fact]
        public void ResourcesComeFromUpdaterResourcesAndFallBackToTheSharedLibrary()
        {
            Assert.True(File.Exists(Path.Combine(TestEnvironment.Build, "UpdaterResources.dll")));
            Assert.Equal("Network Updater", MatroxCommon.GetResourceString("NetworkUpdaterTitle"));
            // The shared library's own resources have no "Compatible" entry, yet GetResourceString
            // still returns a text, so it must find the text in UpdaterResources.dll, whose
            // presence is asserted above.
            Assert.Null(MatroxCommon.Resources.GetString("Compatible"));
            Assert.Equal("Up to date", MatroxCommon.GetResourceString("Compatible"));
        }

        /// <summary>
        /// Builds a SecureString one character at a time, because the class has no constructor that
        /// takes a string.
        /// </summary>
        private static SecureString Secure(string text)
        {
            SecureString secure = new SecureString();
            foreach (char character in text)
            {
                secure.AppendChar(character);
            }
            return secure;
        }
    }
}
