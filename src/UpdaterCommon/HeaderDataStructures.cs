using System;
using System.Collections.Generic;

namespace Updater
{
    /// <summary>
    /// Used when we want a given deliverable definition to be able to inform the overlay of what version of the overlay is needed
    /// i.e. what is the minimum version.  We might also want this to define what version of the golden totem is required but
    /// we can't do that yet because we don't know what the golden totem is needed for yet (might need to distinguish UC from EC).
    /// </summary>
    public class VersionInformation
    {
        public int APIVersion;
        public int MinimumVersion;

        public override string ToString()
        {
            // Comma-joined pair, e.g. API 3 and minimum 5 give "3,5".
            return APIVersion.ToString() + "," + MinimumVersion.ToString();
        }
    }

    /// <summary>
    /// since 11.8: a component is a standalone collection / definition of files.  The parent is a package of components.  
    /// A component may have one or more ‘primary’ items (usually this is fw_common and the main product driver).
    /// </summary>
    public class Component
    {
        public string Name;
        public string FriendlyName;
        public bool Primary;
        public string Version;
        public string LastAddressChangedVersion;
        /// <summary>
        /// Holds file names only; an empty list means nothing in the component is relocated.
        /// </summary>
        public List<string> RelocateList = new List<string>();          // strings contain the file names from the <files> element

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// used to store the information of component without the files associated.
    /// </summary>
    public class ComponentHeader
    {
        public string Name;
        public string Version;
        /// <summary>
        /// Size as declared by the header, kept apart from ComputedBitStreamSize so the two can be
        /// compared.
        /// </summary>
        public long BitStreamSize;
        public string BitStreamName;
        public string BitStreamExtension;
        public string SHA256;
        public string DestinationAddress;
        public int Weight;
        public byte[] HeaderBytes;
        public byte[] BinaryBytes;
        public byte[] SignatureBytes;
        public string FileName;
        public byte[] InfoFileBytes;
        /// <summary>
        /// Size measured from the bytes actually held, to set against BitStreamSize.
        /// </summary>
        public long ComputedBitStreamSize;

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// a product is next higher level above a definition.  Includes multiple different types of components i.e. hardware platform with 
    /// multiple families.
    /// </summary>
    public class Product
    {
        public string ProductID;
        public string ProductName;
        public string UpnpIdentifier;       // i.e. 372D6928-18Af-4563-969D-12D097714E6A
        public string AlternateUpnpIdentifier; // i.e. DB86710F-2C78-407F-8BA4-8709CE62F681
        // this is now optional.
        public string CompanyName;
        /// <summary>
        /// A non-null value means installing this product needs a reset first.
        /// </summary>
        public string RequiredGoldenVersion;      // if this is specified, then the product Definition requires a reset before it can be installed
        /// <summary>
        /// Versions at or below this one need a reset before a soft IPUpdate.
        /// </summary>
        public string RequireResetBeforeVersion;   // if we are on this version or older, we require a reset before doing a soft IPUpdate.

        public string Version
        {
            // The product version is the version of the first primary component in list order;
            // later primaries are ignored.
            get
            {
                // Null when ComponentList is null, empty, or has no primary component, so callers
                // must allow for a missing version.
                string retval = null;
                if (ComponentList != null)
                {
                    foreach (Component comp in ComponentList)
                    {
                        if (comp.Primary)
                        {
                            retval = comp.Version;
                            break;
                        }
                    }
                }
                return retval;
            }
        }

        public List<Component> ComponentList;
        public string FileName;

        public override string ToString()
        {
            return ProductName;
        }
    }
}
