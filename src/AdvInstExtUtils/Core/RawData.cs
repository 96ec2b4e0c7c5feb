using System;
using System.Collections.Generic;

namespace Selbedex.AdvInstExtUtils.Core
{
    /// <summary>
    /// Holds the options that can be set on an AIP
    /// </summary>
    public class RawData
    {
        /// <summary>
        /// The name of the product that will be installed via the AIP
        /// </summary>
        public string mProductName;

        /// <summary>
        /// The version of the product
        /// </summary>
        public string mProductVersion;

        /// <summary>
        /// The name of the company that made the product
        /// </summary>
        public string mCompanyName;

        /// <summary>
        /// The URL of the product
        /// </summary>
        public string mProductUrl;

        /// <summary>
        /// The URL where software for the product can be retrieved
        /// </summary>
        public string mUpdateUrl;

        /// <summary>
        /// The URL of the support site
        /// </summary>
        public string mSupportUrl;

        /// <summary>
        /// The phone number of the support line
        /// </summary>
        public string mSupportPhone;

        /// <summary>
        /// Contact details
        /// </summary>
        public string mContact;

        /// <summary>
        /// Any aditional comments
        /// </summary>
        public string mComments;
        
        /// <summary>
        /// The path to an icon file
        /// </summary>
        public string mIconPath;

        /// <summary>
        /// The product code GUID
        /// </summary>
        public string mProductCode;

        /// <summary>
        /// The upgrade code GUID
        /// </summary>
        public string mUpgradeCode;

        /// <summary>
        /// Filled from the dialog list when loading, and compared in Equals, but never written back
        /// on save.
        /// </summary>
        public string mInstallDialogs;
        
        /// <summary>
        /// Per-build settings; starts empty so callers can Add without a null check.
        /// </summary>
        public List<RawBuildData> mBuilds;

        public RawData()
        {
            this.mBuilds = new List<RawBuildData>();
        }

        /// <summary>
        /// mProductCode, mUpgradeCode and mBuilds take no part in the comparison.
        /// </summary>
        public override bool Equals(object aOther)
        {
            RawData other = aOther as RawData;

            if(other == null)
            {
                return false;
            }

            return this.mProductName    == other.mProductName
                && this.mProductVersion == other.mProductVersion
                && this.mProductUrl     == other.mProductUrl
                && this.mCompanyName    == other.mCompanyName
                && this.mUpdateUrl      == other.mUpdateUrl
                && this.mSupportUrl     == other.mSupportUrl
                && this.mSupportPhone   == other.mSupportPhone
                && this.mContact        == other.mContact
                && this.mComments       == other.mComments
                && this.mIconPath       == other.mIconPath
                && this.mInstallDialogs == other.mInstallDialogs;
        }

        /// <summary>
        /// Hashes compared fields only, so equal instances hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(mProductName, mProductVersion);
        }
    }

    /// <summary>
    /// Contains options that can be set for a build
    /// </summary>
    public class RawBuildData
    {
        /// <summary>
        /// The type of the build.
        /// </summary>
        public int mBuildType;

        /// <summary>
        /// The name of the build
        /// </summary>
        public string mBuildName;

        /// <summary>
        /// The directory where the files will be installed for msi builds
        /// </summary>
        public string mAppDir;

        /// <summary>
        /// The directory where the shortcuts will be created for msi builds
        /// </summary>
        public string mShortcutDir;

        /// <summary>
        /// The operating systems where the AIP can run on
        /// </summary>
        public string mOsLC;

        /// <summary>
        /// The operating system for which the software is being installed
        /// </summary>
        public string mSoftLC;

        /// <summary>
        /// Read and written only for UWP AppX builds; null for other build types.
        /// </summary>
        public string mTargetPlatforms;
        
        /// <summary>
        /// A string containing the files for the selected build
        /// </summary>
        public string mFiles;

        /// <summary>
        /// Name and type are fixed at creation; the remaining fields are filled later from the COM
        /// server.
        /// </summary>
        public RawBuildData(string aBuildName, int aBuildType)
        {
            this.mBuildName = aBuildName;
            this.mBuildType = aBuildType;
        }

        /// <summary>
        /// Compares all fields by value; GetHashCode hashes compared fields only, so equal
        /// instances hash alike.
        /// </summary>
        public override bool Equals(object aOther)
        {
            RawBuildData other = aOther as RawBuildData;

            if(other == null)
            {
                return false;
            }

            return this.mBuildName       == other.mBuildName
                && this.mBuildType       == other.mBuildType
                && this.mAppDir          == other.mAppDir
                && this.mShortcutDir     == other.mShortcutDir
                && this.mOsLC            == other.mOsLC
                && this.mFiles           == other.mFiles
                && this.mSoftLC          == other.mSoftLC
                && this.mTargetPlatforms == other.mTargetPlatforms;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(mBuildName, mBuildType);
        }
    }
}
