/*
 * Discovery runs through the Windows UPnP device finder, a COM object created by CLSID, which
 * calls DeviceAdded for each matching device an asynchronous search reports. finderSearchID is the
 * search handle and also the active flag: zero means no search is running. startStopSyncLock
 * serializes Start, Stop and the watcher thread's creation of the finder, so a search is never
 * started twice. DeviceAdded takes the serial from the device's UDN, serializes work per serial
 * with lock objects kept in a dictionary, and hands the device's IP address to the delegate.
 * Dispose stops the search and ends the watcher thread.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Updater
{
    using System.Runtime.InteropServices;
    using System.ServiceProcess;

    using log4net;

    /// <summary>
    /// Finds devices through the SSDP service and reports each one to the delegate on its own
    /// thread. If SSDP is not running at construction, or the finder cannot be created then, a
    /// watcher thread creates the finder later, and a Start call made before then is replayed.
    /// </summary>
    internal class UpnpMonitor : IDisposable, UPNPLib.IUPnPDeviceFinderCallback
    {
        private const string SsdpServiceName = "SSDPSRV";
        private static readonly ILog Log = LogManager.GetLogger(typeof(UpnpMonitor));
        private UPNPLib.UPnPDeviceFinder upnpDeviceFinder;
        private bool isStartRequested;
        private Thread ssdpWatchThread;
        /// <summary>
        /// This is a manual-reset handle, so once Dispose sets it, it stays signalled and every
        /// later WaitOne in the watcher returns at once.
        /// </summary>
        private EventWaitHandle exitSsdpWatchWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
        private object startStopSyncLock = new object();
        /// <summary>
        /// Zero means no search is active. Start only starts a search while it is zero, and Stop
        /// resets it to zero after cancelling.
        /// </summary>
        private int finderSearchID;
        private OnUpnpDeviceFound deviceFoundDelegate;
        /// <summary>
        /// Holds one lock object per serial. Entries are only added, never removed, so the map
        /// grows with each distinct serial seen.
        /// </summary>
        private Dictionary<string, object> deviceLocksByUdn = new Dictionary<string, object>();
        /// <summary>
        /// Appended to "urn:schemas-upnp-org:device:" to form the search target; for example,
        /// "MediaRenderer:1" gives "urn:schemas-upnp-org:device:MediaRenderer:1".
        /// </summary>
        private string upnpIdentifier;

        /// <summary>
        /// The constructor can block for up to ten seconds while waiting for the SSDP service. A
        /// failed start attempt is ignored, and the wait alone decides whether SSDP counts as
        /// running.
        /// </summary>
        public UpnpMonitor(OnUpnpDeviceFound deviceFoundDelegate, string identifier)
        {
            this.upnpIdentifier = identifier;
            this.deviceFoundDelegate = deviceFoundDelegate;

            bool isSsdpRunning = false;
            using (var serviceController = new ServiceController(SsdpServiceName))
            {
                if (serviceController.Status != ServiceControllerStatus.Running
                    && serviceController.Status != ServiceControllerStatus.StartPending)
                {
                    try
                    {
                        serviceController.Start();
                    }
                    catch (Exception)
                    {
                    }
                }

                try
                {
                    serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
                    isSsdpRunning = true;
                }
                catch (TimeoutException)
                {
                    Log.Warn("SSDP service is not running and an attempt to start it didn't succeed after 10 seconds. Device discovery impossible until the SSDP service has started.");
                }
            }

            if (isSsdpRunning)
            {
                try
                {
                    // If this throws without a finder, the watcher thread below creates it later,
                    // and Start meanwhile only records the request.
                    this.upnpDeviceFinder =
                        (UPNPLib.UPnPDeviceFinder)
                        Activator.CreateInstance(Marshal.GetTypeFromCLSID(new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02")));
                    // Asks for both IPv4 and IPv6 discovery when the finder exposes address family
                    // control; otherwise the finder's default family is kept. If this call throws
                    // after the finder was assigned, the catch keeps the finder and no watcher
                    // thread is started.
                    var addressFamilyControl = this.upnpDeviceFinder as UPNPLib.IUPnPAddressFamilyControl;
                    if (addressFamilyControl != null)
                    {
                        addressFamilyControl.SetAddressFamily((int)UPNPLib.tagUPnPADDRESSFAMILY.UPNP_ADDRESSFAMILY_BOTH);
                    }
                }
                catch (Exception)
                {
                    // SSDP Service did not start correctly, usually happens when the Network cable is unplugged
                    isSsdpRunning = this.upnpDeviceFinder != null;
                }
            }

            if (!isSsdpRunning)
            {
                // Start a separate thread that will wait for the service to start.
                this.ssdpWatchThread =
                    new Thread(new ThreadStart(this.WatchSsdpServiceForStart));
                // The thread is not marked as background, so it keeps the process alive until it
                // creates the finder or Dispose signals it.
                this.ssdpWatchThread.Start();
            }
        }

        // Prevent the use of the default constructor
        private UpnpMonitor()
        {
        }

        /// <summary>
        /// The finder calls this for each device the asynchronous search reports. Work is
        /// serialized per serial number, so two reports of the same device run one after another
        /// while different devices don't block each other.
        /// </summary>
        public void DeviceAdded(int searchID, UPNPLib.UPnPDevice upnpDevice)
        {
            string serial = GetSerialFromUDN(upnpDevice.UniqueDeviceName);

            lock (this.GetLockObject(serial))
            {
                if (string.IsNullOrEmpty(serial))
                {
                    // Bad data
                    Log.ErrorFormat("Unable to add Device with UDN '{0}' to the store - unable to extract serial number!", upnpDevice.UniqueDeviceName);
                    return;
                }

                var deviceDocumentAccess = upnpDevice as UPNPLib.IUPnPDeviceDocumentAccess;
                if (deviceDocumentAccess != null)
                {
                    // The following string is the fully qualified path.
                    string deviceDocumentUrl = deviceDocumentAccess.GetDocumentURL();

                    // Must have an interface to get into a network
                    if (!string.IsNullOrEmpty(deviceDocumentUrl))
                    {
                        IPAddress deviceAddress;
                        if (IPAddress.TryParse(new Uri(deviceDocumentUrl).Host, out deviceAddress))
                        {
                            Log.InfoFormat("[Discovery] Device found via UPnP: SN<{0}> at {1}.", serial, deviceAddress);

                            // The delegate runs on its own thread, so the finder callback and the
                            // per-serial lock are released without waiting for it. It receives the
                            // serial number the device reports, not the one derived from the UDN
                            // above.
                            var t = new Thread(() => this.deviceFoundDelegate(deviceAddress.ToString(), upnpDevice.SerialNumber));
                            t.Start();
                        }
                        else
                        {
                            Log.WarnFormat("[Discovery] Device IP address failed to parse: {0} for SN<{1}>", deviceDocumentUrl, serial);
                        }
                    }
                    else
                    {
                        Log.WarnFormat("[Discovery] Must have a local interface to connect to the device SN<{0}>! It cannot be null!", serial);
                    }
                }
            }
        }

        /// <summary>
        /// Removal and completion notifications are ignored, so the delegate only learns of devices
        /// being added.
        /// </summary>
        public void DeviceRemoved(int searchID, string uniqueDeviceName)
        {
        }

        public void SearchComplete(int searchID)
        {
        }

        public delegate void OnUpnpDeviceFound(string address, string serialNumber);

        /// <summary>
        /// Strips a leading "uuid:" in any letter case, so "uuid:ABC-123" becomes "ABC-123"; any
        /// other value comes back unchanged.
        /// </summary>
        private static string GetSerialFromUDN(string uniqueDeviceName)
        {
            if (!string.IsNullOrEmpty(uniqueDeviceName)
                && uniqueDeviceName.StartsWith("uuid:", StringComparison.OrdinalIgnoreCase))
            {
                return uniqueDeviceName.Remove(0, "uuid:".Length);
            }
            else
            {
                return uniqueDeviceName;
            }
        }

        private void WatchSsdpServiceForStart()
        {
            bool exitWait = false;
            using (var serviceController = new ServiceController(SsdpServiceName))
            {
                // Polls once per second until the finder is created or the exit handle is set.
                while (!exitWait)
                {
                    // Refresh is needed because ServiceController caches the status; without it
                    // the loop would keep seeing the value it read first.
                    serviceController.Refresh();
                    if (serviceController.Status == ServiceControllerStatus.Running)
                    {
                        // Creating the finder and replaying a pending Start under the same lock as
                        // Start and Stop keeps a concurrent Start from seeing the new finder and
                        // starting a second search alongside the replay.
                        lock (this.startStopSyncLock)
                        {
                            try
                            {
                                this.upnpDeviceFinder =
                                    (UPNPLib.UPnPDeviceFinder)
                                    Activator.CreateInstance(
                                        Marshal.GetTypeFromCLSID(new Guid("E2085F28-FEB7-404A-B8E7-E659BDEAAA02")));

                                // Start SSDP monitoring in synchronized fashion.
                                if (this.isStartRequested)
                                {
                                    this.InternalStart();
                                }
                            }
                            catch (Exception)
                            {
                                // The same failure as in the constructor; tried again a second later.
                            }
                        }
                    }

                    // Short-circuits once the finder exists. Otherwise it waits up to one second,
                    // returning true at once if Dispose has set the handle. A failed creation
                    // leaves the finder null, so the loop runs again.
                    exitWait = (this.upnpDeviceFinder != null) || this.exitSsdpWatchWaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Does nothing while a search is active. With no finder yet, it only records the request,
        /// which the watcher thread replays once it creates the finder.
        /// </summary>
        public void Start()
        {
            lock (this.startStopSyncLock)
            {
                if (this.finderSearchID == 0)
                {
                    if (this.upnpDeviceFinder != null)
                    {
                        this.InternalStart();
                    }
                    else
                    {
                        this.isStartRequested = true;
                    }
                }
            }
        }
        
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// With an active search, it cancels the search and clears the handle; otherwise it
        /// withdraws any pending start request so the watcher won't replay it.
        /// </summary>
        public void Stop()
        {
            lock (this.startStopSyncLock)
            {
                if ((this.upnpDeviceFinder != null) 
                    && (this.finderSearchID != 0))
                {
                    this.upnpDeviceFinder.CancelAsyncFind(this.finderSearchID);
                    this.finderSearchID = 0;
                }
                else
                {
                    this.isStartRequested = false;
                }
            }
        }

        /// <summary>
        /// Callers hold startStopSyncLock and have checked that the finder exists. The search
        /// handle is stored before the search starts so Stop can cancel it, and this object is the
        /// callback that receives the results.
        /// </summary>
        private void InternalStart()
        {
            this.finderSearchID = this.upnpDeviceFinder.CreateAsyncFind("urn:schemas-upnp-org:device:" + this.upnpIdentifier, 0, this);
            this.upnpDeviceFinder.StartAsyncFind(this.finderSearchID);
        }
        
        /// <summary>
        /// Stops any search before signalling the watcher, then waits at most two seconds for the
        /// thread to end before disposing the wait handle.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();

                if (this.ssdpWatchThread != null)
                {
                    this.exitSsdpWatchWaitHandle.Set();
                    this.ssdpWatchThread.Join(TimeSpan.FromSeconds(2));
                    this.ssdpWatchThread = null;
                }

                if (this.exitSsdpWatchWaitHandle != null)
                {
                    this.exitSsdpWatchWaitHandle.Dispose();
                }
            }
        }

        /// <summary>
        /// Locks the dictionary's SyncRoot because DeviceAdded can run on several threads at once;
        /// the same key always yields the same lock object.
        /// </summary>
        private object GetLockObject(string udn)
        {
            object lockObject;

            lock (((System.Collections.ICollection)this.deviceLocksByUdn).SyncRoot)
            {
                if (!this.deviceLocksByUdn.TryGetValue(udn, out lockObject))
                {
                    lockObject = new object();
                    this.deviceLocksByUdn.Add(udn, lockObject);
                }
            }

            return lockObject;
        }
    }
}
