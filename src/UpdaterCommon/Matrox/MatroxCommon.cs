/*
 * Finds localized resource strings and objects, removes the downloaded-file mark from files in the
 * working directory, and defines the small data types and callback delegates the updater uses. The
 * resource helpers share two lazily created ResourceManager instances that every lookup loads on
 * first use. A lookup tries the localized satellite assembly first and then the executing
 * assembly's own resources. The pair classes compare by name and value. The secure variant
 * compares its secret by briefly copying it to unmanaged memory and zeroing that copy afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security;
using System.Text;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Compression;
using Trinet.Core.IO.Ntfs;
using System.Runtime.InteropServices;

namespace Matrox
{
    public class MatroxCommon
    {
        /// <summary>
        /// Both managers stay null until GetLocalizedResources runs, so other code should read them
        /// only through the Get* helpers, which call it first.
        /// </summary>
        public static ResourceManager Resources { get; private set; }
        public static ResourceManager InternalResources { get; private set; }

        /// <summary>
        /// Falls back from the localized assembly to the executing assembly, and returns a fresh
        /// empty object rather than null when neither has the resource, so callers can skip null
        /// checks. A null cultureInfo uses the current UI culture.
        /// </summary>
        public static object GetResourceObject(string resource, CultureInfo cultureInfo = null)
        {
            GetLocalizedResources();
            object item = cultureInfo == null ? Resources.GetObject(resource) : Resources.GetObject(resource, cultureInfo);
            if (item == null)
            {
                item = cultureInfo == null ? InternalResources.GetObject(resource) : InternalResources.GetObject(resource, cultureInfo);
            }
            return item ?? new object();
        }

        /// <summary>
        /// Unlike GetResourceObject, this also falls back when the localized value is empty or
        /// whitespace. It returns an empty string when both lookups find nothing.
        /// </summary>
        public static string GetResourceString(string resource)
        {
            GetLocalizedResources();
            string item = Resources.GetString(resource);
            if (string.IsNullOrWhiteSpace(item))
            {
                item = InternalResources.GetString(resource);
            }
            return item ?? string.Empty;
        }

        /// <summary>
        /// Runs once: after both managers exist, every later call returns at once.
        /// </summary>
        public static void GetLocalizedResources()
        {
            if ((Resources != null) && (InternalResources != null))
            {
                return;
            }
            // The file name comes from the installed OS UI language rather than the current thread
            // culture. For example, a German installation first tries "UpdaterResources_de.dll",
            // then "UpdaterResources_en.dll", then "UpdaterResources.dll". The names are relative,
            // so they resolve against the current directory.
            CultureInfo installedCulture = System.Globalization.CultureInfo.InstalledUICulture;
            string resourceFileLocation = "UpdaterResources_" + installedCulture.TwoLetterISOLanguageName + ".dll";
            if (!File.Exists(resourceFileLocation))
            {
                resourceFileLocation = "UpdaterResources_en.dll";
            }
            if (!File.Exists(resourceFileLocation))
            {
                resourceFileLocation = "UpdaterResources.dll";
            }
            // If none of the three files exists, LoadFrom throws and both managers stay null.
            Assembly localizedAssembly = Assembly.LoadFrom(resourceFileLocation);
            Resources = new ResourceManager("Sv2Updater.Properties.Resources", localizedAssembly);
            InternalResources = new ResourceManager("Updater.Properties.Resources", Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Deletes the Zone.Identifier alternate data stream, which Windows uses to mark files as
        /// coming from the internet, from each file directly in the current directory.
        /// Subdirectories are not visited.
        /// </summary>
        public static void UnblockFiles()
        {
            // A '/' separator means a Unix-like system, where these streams do not exist.
            if (Path.DirectorySeparatorChar == '/')         // *NIX
            {
                return;
            }
            DriveInfo[] allDrives = DriveInfo.GetDrives();
            string currentDrive = Path.GetPathRoot(Directory.GetCurrentDirectory());
            // Matches the drive whose root name equals the current directory's root, for example
            // "C:\". Alternate data streams exist only on NTFS, so any other format leaves the
            // files untouched.
            DriveInfo d = allDrives.FirstOrDefault(drive => drive.RootDirectory.Name == currentDrive);

            // Unblock all files contained in the updater folder.
            if (d != null && d.DriveFormat == "NTFS")
            {
                string[] files = Directory.GetFiles(Directory.GetCurrentDirectory());
                foreach (string file in files)
                {
                    FileInfo fi = new FileInfo(file);
                    if (FileSystem.AlternateDataStreamExists(fi, "Zone.Identifier"))
                    {
                        var ads = FileSystem.GetAlternateDataStream(fi, "Zone.Identifier", FileMode.Open);
                        ads.Delete();
                    }
                }
            }
        }
    }

    public class NameValuePair
    {
        public NameValuePair()
        {

        }
        public NameValuePair(string name, string value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public string Value { get; set; }
        public override string ToString()
        {
            return Name + "=" + Value;
        }

        /// <summary>
        /// Compares both strings with ordinal equality. Any object that is not a NameValuePair,
        /// including null, is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool Results = false;
            if (obj is NameValuePair)
            {
                NameValuePair pair = (NameValuePair)obj;
                Results = (Name == pair.Name) && (Value == pair.Value);
            }
            return Results;
        }

    }

    public class SecureNameValuePair
    {
        public SecureNameValuePair()
        {

        }
        public SecureNameValuePair(string name, SecureString value)
        {
            Name = name;
            Value = value;
        }
        public string Name { get; set; }
        public SecureString Value { get; set; }

        /// <summary>
        /// Equal only when the names match and both secrets hold the same bytes. The comparison
        /// reads unmanaged copies, so no managed string of the secret is ever created.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool Results = false;
            if (obj is SecureNameValuePair)
            {
                SecureNameValuePair Comparer = (SecureNameValuePair)obj;
                if (Name == Comparer.Name)
                {
                    IntPtr Ptr1 = IntPtr.Zero;
                    IntPtr Ptr2 = IntPtr.Zero;
                    try
                    {
                        // A null Value makes this conversion throw. The catch below turns that
                        // into false, so two pairs with null secrets compare unequal.
                        Ptr1 = Marshal.SecureStringToBSTR(Value);
                        Ptr2 = Marshal.SecureStringToBSTR(Comparer.Value);
                        // The four bytes before a BSTR pointer hold its length in bytes, not
                        // characters. The loop below therefore covers every byte of the UTF-16
                        // data.
                        int Length1 = Marshal.ReadInt32(Ptr1, -4);
                        int Length2 = Marshal.ReadInt32(Ptr2, -4);
                        if (Length1 == Length2)
                        {
                            Results = true;
                            for (int index = 0; index < Length1; index++)
                            {
                                byte byte1 = Marshal.ReadByte(Ptr1, index);
                                byte byte2 = Marshal.ReadByte(Ptr2, index);
                                if (byte1 != byte2)
                                {
                                    Results = false;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                        Results = false;
                    }
                    finally
                    {
                        // Both copies are zeroed before they are freed. This happens on every
                        // path, including a thrown exception, so the plaintext does not stay in
                        // memory.
                        if (Ptr2 != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(Ptr2);
                        }
                        if (Ptr1 != IntPtr.Zero)
                        {
                            Marshal.ZeroFreeBSTR(Ptr1);
                        }
                    }
                }
            }
            return Results;
        }

    }

    public class ProductInformation
    {
        public ProductInformation(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        public ProductInformation()
        {
        }

        public string ProductIdentifier { get; set; }
        public string SerialNumber { get; set; }
        public int HardwareRevision { get; set; }

        /// <summary>
        /// Produces the identifier and serial number separated by one space. A null part shows as
        /// empty text.
        /// </summary>
        public override string ToString()
        {
            return ProductIdentifier + " " + SerialNumber;
        }
    }

    public struct VersionInformation
    {
        public int CurrentVersion;
        public int MinimumSupportedVersion;
    }

    public delegate void LogDelegate(string message);

    /// <summary>
    /// Program.LogMessage matches this signature and is passed as the progress callback.
    /// </summary>
    public delegate void UpdateDelegate(int percentComplete, string message);
}
