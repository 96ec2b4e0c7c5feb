/*
 * Holds project metadata as public string fields and defines value equality over most of them,
 * with a hash built from the product name and version.
 */
namespace Selbedex.AdvInstExtUtils.Core
{
    public class RawAipData
    {
        public string mProductName;

        public string mProductVersion;

        public string mCompanyName;

        public string mProductUrl;

        public string mUpdateUrl;

        public string mSupportUrl;

        public string mSupportPhone;

        public string mContact;

        public string mComments;

        public string mIconPath;

        public string mBuilds;
        
        public string mFiles;

        public string mInstallDialogs;

        public string mProductCode;

        public string mUpgradeCode;

        public override bool Equals(object aOther)
        {
            RawAipData tmpData = aOther as RawAipData;

            // Null and any object that is not a RawAipData both end up here and give false.
            if (tmpData == null)
            {
                return false;
            }

            // Compares thirteen fields with string ==, which is ordinal and case-sensitive and
            // treats two nulls as equal; mProductCode and mUpgradeCode are left out, so instances
            // differing only in those compare equal.
            return this.mProductName == tmpData.mProductName
                && this.mProductVersion == tmpData.mProductVersion
                && this.mProductUrl == tmpData.mProductUrl
                && this.mCompanyName == tmpData.mCompanyName
                && this.mUpdateUrl == tmpData.mUpdateUrl
                && this.mSupportUrl == tmpData.mSupportUrl
                && this.mSupportPhone == tmpData.mSupportPhone
                && this.mContact == tmpData.mContact
                && this.mComments == tmpData.mComments
                && this.mIconPath == tmpData.mIconPath
                && this.mBuilds == tmpData.mBuilds
                && this.mFiles == tmpData.mFiles
                && this.mInstallDialogs == tmpData.mInstallDialogs;
        }

        /// <summary>
        /// Uses only name and version, both compared by Equals, so equal instances always get equal
        /// hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(mProductName, mProductVersion);
        }
    }
}
