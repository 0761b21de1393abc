namespace Updater
{
    /// <summary>
    /// What an UpdaterCore found when it last evaluated its device.
    /// </summary>
    public enum Status
    {
        Unknown,
        Compatible,
        DeviceContactFailure,
        DeviceIncompatible,
        DeviceLocked,
        DeviceUpdateRequired,
        DeviceUpdateUnauthorized,
        Unsupported,
        UpdateCanceled,
        // The window's name for DeviceUpdateRequired: one value under two names.
        UpdateRequired = DeviceUpdateRequired,
    }
}
