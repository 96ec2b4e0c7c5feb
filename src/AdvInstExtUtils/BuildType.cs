namespace Selbedex.AdvInstExtUtils
{
    /// <summary>
    /// Not referenced here; GetAipContentType returns the raw server string instead.
    /// </summary>
    public enum AipContentType
    {
        Msi,
        NonMsi
    }

    /// <summary>
    /// Currently known build types
    /// </summary>
    public enum BuildTypes
    {
        /// <summary>
        /// Normal MSI
        /// </summary>
        MSI_TYPE = 0,

        /// <summary>
        /// Standalone MSI + JRE
        /// </summary>
        MSI_WITHJRE_TYPE = 1,

        /// <summary>
        /// Mac OS X DMG
        /// </summary>
        MACOSX_TYPE = 2,

        /// <summary>
        /// Microsoft App-V builds
        /// </summary>
        APPV_TYPE = 3,

        /// <summary>
        /// VMWare ThinApp
        /// </summary>
        THINAPP_TYPE = 4,

        /// <summary>
        /// Microsoft App-V50 builds
        /// </summary>
        APPV50_TYPE = 5,

        /// <summary>
        ///  Transform only
        /// </summary>
        MST_TYPE = 6,

        /// <summary>
        /// Universal Windows Platform AppX package
        /// </summary>
        UWPAPPX_TYPE = 7,

        /// <summary>
        /// No build currently loaded
        /// </summary>
        NO_BUILD_TYPE = 8
    }
}
