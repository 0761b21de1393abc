// Compile-time stand-in for the Windows COM library UPNPLib (the UPnP device finder), which Mono
// cannot activate; it holds only the members that UpnpMonitor uses. On *NIX the window starts no
// UpnpMonitor, so nothing here is ever called.
namespace UPNPLib
{
    public enum tagUPnPADDRESSFAMILY
    {
        UPNP_ADDRESSFAMILY_IPv4 = 1,
        UPNP_ADDRESSFAMILY_IPv6 = 2,
        UPNP_ADDRESSFAMILY_BOTH = UPNP_ADDRESSFAMILY_IPv4 | UPNP_ADDRESSFAMILY_IPv6,
    }

    public interface UPnPDeviceFinder
    {
        int CreateAsyncFind(string typeUri, int flags, object callback);
        void StartAsyncFind(int findData);
        void CancelAsyncFind(int findData);
    }

    public interface IUPnPAddressFamilyControl
    {
        void SetAddressFamily(int flags);
    }

    public interface IUPnPDeviceFinderCallback
    {
        void DeviceAdded(int findData, UPnPDevice device);
        void DeviceRemoved(int findData, string uniqueDeviceName);
        void SearchComplete(int findData);
    }

    public interface UPnPDevice
    {
        string UniqueDeviceName { get; }
        string ModelName { get; }
        string SerialNumber { get; }
    }

    public interface IUPnPDeviceDocumentAccess
    {
        string GetDocumentURL();
    }
}
