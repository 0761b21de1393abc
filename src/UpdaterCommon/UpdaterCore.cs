/*
 * Evaluates and updates one network device against the products of the signed firmware package.
 * The constructor runs Evaluate. Evaluate queries the device's version and device endpoints
 * through Request, fills the per-device state (product, main-image versions, lock holder, whether
 * updates are allowed, golden boot) and reduces that state to one Status through checks in a fixed
 * order. PerformUpdate uses the same state: it locks the device in this machine's name, uploads
 * package entries for the components that need them, reboots the device, polls until the service
 * answers and evaluates again. Products stays null until ValidUpdatePackage succeeds, and until
 * then every device evaluates as Unsupported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Matrox;

namespace Updater
{
    /// <summary>
    /// Updates one device. The device serves its updater service over HTTPS at its address, with
    /// small XML bodies; what it holds is compared with the products of the signed firmware package.
    /// Messages and progress go to the UpdateDelegate, -1 standing for "no progress to report".
    /// </summary>
    public class UpdaterCore
    {
        /// <summary>
        /// The package in the current directory; its detached signature is "Firmware.zip.sig".
        /// </summary>
        public const string PackageFileName = "Firmware.zip";

        /// <summary>
        /// The updater service API that this updater speaks.
        /// </summary>
        public const int ApiVersion = 1;

        /// <summary>
        /// A device's update lock is held in this machine's name, so a retry from here may take it again.
        /// </summary>
        private static readonly string LockOwner = Environment.MachineName;

        public static bool VerboseLogging { get; set; }
        /// <summary>
        /// UpdateAllMainComponents uploads every component to the main image whatever its version;
        /// UpdateAllGoldenComponents adds every component again for the golden image. Either switch
        /// makes Evaluate report DeviceUpdateRequired until this instance has updated the device.
        /// </summary>
        public static bool UpdateAllMainComponents { get; set; }
        public static bool UpdateAllGoldenComponents { get; set; }

        /// <summary>
        /// The products of the package, once ValidUpdatePackage has found it valid; null before.
        /// </summary>
        public static List<Product> Products { get; private set; }

        private UpdateDelegate updateDelegate;
        /// <summary>
        /// The package product whose ProductID matches the device's ProductIdentifier; null when
        /// none matches or the package has not been read.
        /// </summary>
        private Product product;
        /// <summary>
        /// Maps component name to version in the device's main image; replaced on each successful
        /// GetDeviceInformation.
        /// </summary>
        private Dictionary<string, string> mainVersions = new Dictionary<string, string>();
        /// <summary>
        /// The owner named by the device's LockOwner attribute; null or empty when the device is
        /// unlocked.
        /// </summary>
        private string lockHolder;
        private bool updatesAllowed;
        /// <summary>
        /// Set after this instance's own update, so the update-all switches stop forcing
        /// DeviceUpdateRequired and the final Evaluate can reach Compatible.
        /// </summary>
        private bool updatedByThis;

        public UpdaterCore(string address, UpdateDelegate updateDelegate)
        {
            NetworkAddress = address;
            this.updateDelegate = updateDelegate;
            UpdaterServiceVersion = new VersionInformation();
            // Because the constructor evaluates, a new instance has already made its requests and
            // holds a status when it is returned. An unreachable device gives
            // DeviceContactFailure, not an exception.
            Evaluate();
        }

        public string NetworkAddress { get; set; }
        public Status DeviceStatus { get; private set; }
        public VersionInformation UpdaterServiceVersion { get; private set; }
        public ProductInformation DeviceInformation { get; private set; }
        public bool GoldenBoot { get; private set; }

        public string ProductName
        {
            get { return product != null ? product.ProductName : DeviceInformation?.ProductIdentifier; }
        }

        /// <summary>
        /// The version of the product's primary component in the device's main image.
        /// </summary>
        public string Version
        {
            get
            {
                string version = null;
                Component primary = product?.ComponentList.FirstOrDefault(component => component.Primary);
                if (primary != null)
                {
                    // Leaves null when the main image lists no version for the primary component;
                    // version also stays null when no component is marked primary.
                    mainVersions.TryGetValue(primary.Name, out version);
                }
                return version;
            }
        }

        /// <summary>
        /// True when the package is in the current directory, its signature verifies and its
        /// product definitions can be read.
        /// </summary>
        public static bool ValidUpdatePackage
        {
            get
            {
                try
                {
                    // The signature is checked only while Products is null; once the products are
                    // read, later calls return true without opening the package again.
                    if (Products == null && new SignatureValidator().VerifySignature(PackageFileName))
                    {
                        Products = ReadProducts();
                    }
                }
                catch (Exception)
                {
                    // Any exception while verifying or reading package.xml leaves the package
                    // invalid.
                    Products = null;
                }
                return Products != null;
            }
        }

        public override bool Equals(object obj)
        {
            UpdaterCore other = obj as UpdaterCore;
            // Two instances are equal when they target the same address, whatever their state.
            return other != null && other.NetworkAddress == NetworkAddress;
        }

        public void Evaluate()
        {
            // The checks run in order and the first match sets the status. For example, a device
            // locked by another machine whose product is not in the package reports Unsupported,
            // not DeviceLocked.
            if (!GetApiVersion(false))
            {
                DeviceStatus = Status.DeviceContactFailure;
            }
            else if (UpdaterServiceVersion.APIVersion < ApiVersion || UpdaterServiceVersion.MinimumVersion > ApiVersion)
            {
                // Passes only when the device's API is at least ApiVersion and its minimum is at
                // most ApiVersion. For example, APIVersion 2 with MinimumVersion 1 passes, while
                // MinimumVersion 2 fails.
                DeviceStatus = Status.DeviceIncompatible;
            }
            else if (!GetDeviceInformation())
            {
                DeviceStatus = Status.DeviceContactFailure;
            }
            else if (!updatesAllowed)
            {
                DeviceStatus = Status.DeviceUpdateUnauthorized;
            }
            else if (product == null)
            {
                DeviceStatus = Status.Unsupported;
            }
            else if (!string.IsNullOrEmpty(lockHolder) && lockHolder != LockOwner)
            {
                // A lock held under this machine's name does not block, so a retry from here after
                // a failed update can go ahead.
                DeviceStatus = Status.DeviceLocked;
            }
            else if (product.ComponentList.Any(MainImageNeeds) ||
                     (!updatedByThis && (UpdateAllMainComponents || UpdateAllGoldenComponents)))
            {
                // Any component whose main-image version differs requires an update; during golden
                // boot MainImageNeeds is true for every component.
                DeviceStatus = Status.DeviceUpdateRequired;
            }
            else
            {
                DeviceStatus = Status.Compatible;
            }
            if (VerboseLogging)
            {
                Report(-1, "Device at " + NetworkAddress + ": " + DeviceStatus);
            }
        }

        /// <summary>
        /// Takes the device's lock, uploads what needs it, reboots the device and evaluates it again.
        /// </summary>
        public void PerformUpdate()
        {
            // percentComplete keeps the last reported value so the catch can report failure as its
            // negative. A failure after 60% reports -60; a failure before any upload reports -2,
            // which keeps it apart from -1 and -0.
            int percentComplete = 0;
            try
            {
                Report(percentComplete, "Starting update of device at " + NetworkAddress + ".");
                // The lock is taken before any upload; if the device refuses, Request throws and
                // the catch below reports the failure.
                Request("POST", "lock", Xml(new XElement("Lock", new XAttribute("Owner", LockOwner))));

                // The main image gets every component when UpdateAllMainComponents is set,
                // otherwise only those MainImageNeeds selects; golden uploads then add every
                // component.
                List<Tuple<string, Component>> uploads = product.ComponentList
                    .Where(component => UpdateAllMainComponents || MainImageNeeds(component))
                    .Select(component => Tuple.Create("main", component)).ToList();
                if (UpdateAllGoldenComponents)
                {
                    uploads.AddRange(product.ComponentList.Select(component => Tuple.Create("golden", component)));
                }
                // Progress counts files, not components. For example, 3 files in total report 30,
                // 60 and 90 after each upload. When fileCount is 0 the inner loop never runs, so
                // no division takes place.
                int fileCount = uploads.Sum(upload => upload.Item2.RelocateList.Count);
                int filesDone = 0;
                using (ZipArchive package = ZipFile.OpenRead(PackageFileName))
                {
                    foreach (Tuple<string, Component> upload in uploads)
                    {
                        Component component = upload.Item2;
                        Report(percentComplete, "Updating " + component.FriendlyName + " to version " + component.Version + " in the " + upload.Item1 + " image.");
                        foreach (string file in component.RelocateList)
                        {
                            byte[] data;
                            // GetEntry returns null for a name absent from the package, so Open
                            // throws and the update fails.
                            using (Stream entry = package.GetEntry(file).Open())
                            using (MemoryStream memory = new MemoryStream())
                            {
                                entry.CopyTo(memory);
                                data = memory.ToArray();
                            }
                            // Each file is a separate PUT to the main or golden path, with
                            // component, version, file and lock owner escaped in the query string.
                            Request("PUT", upload.Item1 + "/" + Uri.EscapeDataString(component.Name) +
                                "?version=" + Uri.EscapeDataString(component.Version) +
                                "&file=" + Uri.EscapeDataString(file) +
                                "&owner=" + Uri.EscapeDataString(LockOwner), data);
                            // Uploads take the bar to 90%; the reboot and the check take the rest.
                            percentComplete = 90 * ++filesDone / fileCount;
                            Report(percentComplete, "Uploaded " + file + " (" + data.Length + " bytes).");
                        }
                    }
                }

                Report(percentComplete, "Restarting the device.");
                // Reboot reports its own failure and returns false; this throw turns that into a
                // failed update.
                if (!Reboot(false))
                {
                    throw new InvalidOperationException("The device did not restart.");
                }
                DateTime rebootStarted = DateTime.Now;
                // Polls once a second with quiet version requests, because the device does not
                // answer while it restarts. The first check comes one second after the reboot, and
                // polling gives up after 600 seconds.
                do
                {
                    if ((DateTime.Now - rebootStarted).TotalSeconds > 600)
                    {
                        throw new TimeoutException("The device cannot be contacted 10 minutes after its restart.");
                    }
                    Thread.Sleep(1000);
                } while (!GetApiVersion(true));

                // Set before Evaluate so the update-all switches no longer force
                // DeviceUpdateRequired for this device.
                updatedByThis = true;
                Evaluate();
                if (DeviceStatus != Status.Compatible)
                {
                    throw new InvalidOperationException("After the update the device's status is " + DeviceStatus + ".");
                }
                Report(100, "Update completed successfully.");
            }
            catch (Exception exception)
            {
                // A failure is the negative of the percent reached; -1 would mean "no progress".
                Report(-Math.Max(percentComplete, 2), "Update failed: " + exception.Message);
            }
        }

        public bool Reboot(bool golden)
        {
            try
            {
                // Golden selects the image the device boots from; PerformUpdate asks for false.
                Request("POST", "reboot", Xml(new XElement("Reboot", new XAttribute("Golden", golden))));
                return true;
            }
            catch (Exception exception)
            {
                Report(-1, "Device at " + NetworkAddress + " did not accept the reboot: " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the updater service for its API versions; UpdaterServiceVersion is all zero while
        /// the device does not answer. A quiet failure is not reported.
        /// </summary>
        public bool GetApiVersion(bool quiet)
        {
            // A failed request still replaces UpdaterServiceVersion with this fresh instance, and
            // the result depends only on APIVersion being positive.
            VersionInformation version = new VersionInformation();
            try
            {
                XElement answer = Request("GET", "version", null);
                version = new VersionInformation
                {
                    APIVersion = (int)answer.Attribute("APIVersion"),
                    MinimumVersion = (int)answer.Attribute("MinimumVersion"),
                };
            }
            catch (Exception exception)
            {
                if (!quiet)
                {
                    Report(-1, "Unable to contact device at " + NetworkAddress + ": " + exception.Message);
                }
            }
            UpdaterServiceVersion = version;
            return version.APIVersion > 0;
        }

        /// <summary>
        /// Reads what the device says of itself: product, serial, boot image, lock, and the
        /// versions in its main image.
        /// </summary>
        public bool GetDeviceInformation()
        {
            try
            {
                XElement device = Request("GET", "device", null);
                // The (int) and (bool) attribute casts throw when an attribute is absent, and the
                // catch turns that into false.
                DeviceInformation = new ProductInformation((string)device.Attribute("SerialNumber"))
                {
                    ProductIdentifier = (string)device.Attribute("ProductIdentifier"),
                    HardwareRevision = (int)device.Attribute("HardwareRevision"),
                };
                GoldenBoot = (bool)device.Attribute("GoldenBoot");
                updatesAllowed = (bool)device.Attribute("UpdatesAllowed");
                lockHolder = (string)device.Attribute("LockOwner");
                // A missing Main element or a duplicate component name throws here, so the read
                // reports failure.
                mainVersions = device.Element("Main").Elements("Component")
                    .ToDictionary(component => (string)component.Attribute("Name"), component => (string)component.Attribute("Version"));
                // With Products null the product stays null, and Evaluate then reports
                // Unsupported.
                product = Products?.FirstOrDefault(candidate => candidate.ProductID == DeviceInformation.ProductIdentifier);
                if (VerboseLogging)
                {
                    Report(-1, "Device at " + NetworkAddress + ": " + DeviceInformation + ", hardware revision " + DeviceInformation.HardwareRevision +
                        ", API " + UpdaterServiceVersion + (GoldenBoot ? ", booted from golden" : string.Empty) +
                        ", main image " + string.Join(", ", mainVersions.Select(pair => pair.Key + " " + pair.Value)) + ".");
                }
                return true;
            }
            catch (Exception exception)
            {
                Report(-1, "Unable to read device information from " + NetworkAddress + ": " + exception.Message);
                return false;
            }
        }

        private bool MainImageNeeds(Component component)
        {
            string version;
            // Golden boot makes every component needed. Otherwise a component is needed when the
            // main image lacks it or holds another version, compared as exact strings: "1.2" and
            // "1.2.0" count as different.
            return GoldenBoot || !mainVersions.TryGetValue(component.Name, out version) || version != component.Version;
        }

        private static List<Product> ReadProducts()
        {
            using (ZipArchive package = ZipFile.OpenRead(PackageFileName))
            using (Stream definition = package.GetEntry("package.xml").Open())
            {
                // Each Product element becomes a Product. Primary defaults to false when absent,
                // and a component's files are the texts of its files/file elements, which
                // PerformUpdate opens as entries of this same zip.
                return XDocument.Load(definition).Root.Elements("Product").Select(product => new Product
                {
                    ProductID = (string)product.Attribute("ProductID"),
                    ProductName = (string)product.Attribute("ProductName"),
                    UpnpIdentifier = (string)product.Attribute("UpnpIdentifier"),
                    CompanyName = (string)product.Attribute("CompanyName"),
                    FileName = PackageFileName,
                    ComponentList = product.Elements("Component").Select(component => new Component
                    {
                        Name = (string)component.Attribute("Name"),
                        FriendlyName = (string)component.Attribute("FriendlyName"),
                        Primary = (bool?)component.Attribute("Primary") ?? false,
                        Version = (string)component.Attribute("Version"),
                        RelocateList = component.Elements("files").Elements("file").Select(file => file.Value).ToList(),
                    }).ToList(),
                }).ToList();
            }
        }

        private static byte[] Xml(XElement element)
        {
            return Encoding.UTF8.GetBytes(element.ToString());
        }

        /// <summary>
        /// One request to the device's updater service; returns the XML it answers with, if any.
        /// Throws when the device does not answer or refuses the request.
        /// </summary>
        private XElement Request(string method, string path, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + NetworkAddress + "/updater/" + path);
            request.Method = method;
            // Waits up to 15000 ms (15 s) before the request throws.
            request.Timeout = 15000;
            // Devices carry self-signed certificates.
            request.ServerCertificateValidationCallback = delegate { return true; };
            if (body != null)
            {
                // ContentLength is set before the request stream is opened, as HttpWebRequest
                // requires.
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                // An empty body returns null, and a caller that reads attributes from it then
                // throws inside its own catch. A refused request throws a WebException from
                // GetResponse.
                return response.ContentLength == 0 ? null : XDocument.Load(stream).Root;
            }
        }

        private void Report(int percentComplete, string message)
        {
            // Without a delegate, messages and progress are dropped.
            if (updateDelegate != null)
            {
                updateDelegate(percentComplete, message);
            }
        }
    }
}
