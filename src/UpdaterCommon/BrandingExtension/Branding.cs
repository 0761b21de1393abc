namespace BrandingExtension
{
    /// <summary>
    /// What the updater takes from its branding.
    /// </summary>
    public static class Branding
    {
        /// <summary>
        /// The public key that verifies the firmware package's signature, read from the current directory.
        /// </summary>
        public const string PublicKeyFileName = "UpdaterPublicKey.pem";
    }
}
