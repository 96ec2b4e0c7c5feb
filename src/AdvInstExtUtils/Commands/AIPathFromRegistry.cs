using System;
using System.IO;
using System.Xml;
using System.Linq;
using Microsoft.Win32;
using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstExtUtils.Commands
{
    /// <summary>
    /// Finds an installed Advanced Installer in this order: a per-user override, then the
    /// machine-wide path value, then the newest registered version.
    /// </summary>
    public class AIPathFromRegistry
    {
        #region Get path to specific versions of Advanced Installer

        /// <summary>
        /// Gets the root path of the latest Advanced Installer.
        /// </summary>
        /// <returns>The directory pointed to by the 'Advanced Installer Path' registry key value or,
        /// If the value is invalid (e.g. the directory does not exist), the value of the newest/latest version available.
        /// The path will be empty (String.Empty) if it is invalid and there are no other Advanced Installer versions installed.
        /// </returns>
        public static string GetLatestVerRootPath()
        {
            // The per-user override always wins, even when a machine-wide install exists.
            string ComputedAdvinstRootPath = GetUserSpecifiedRootPath();
            if (!string.IsNullOrEmpty(ComputedAdvinstRootPath))
            {
                return ComputedAdvinstRootPath;
            }

            try
            {
                string AdvinstRootPath = string.Empty;
                using (RegistryKey AdvancedInstallerKey =
                                   Registry.LocalMachine.OpenSubKey(AdvInstConsts.AiPathRegistry))
                {
                    if (AdvancedInstallerKey == null)
                    {
                        return string.Empty;
                    }

                    object AIPathValue = AdvancedInstallerKey.GetValue(AdvInstConsts.AiPathLatest);
                    if (AIPathValue == null)
                    {
                        return string.Empty;
                    }
                    AdvinstRootPath = AIPathValue.ToString();

                    // The machine-wide path is accepted only if the console application sits under
                    // its fixed subfolder; a bare existing directory is not enough.
                    if (File.Exists(Path.Combine(AdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppCom)))
                    {
                        return AdvinstRootPath;
                    }
                }

                //We will have reached this place only if the (advinst)Path value does not hold the com application
                //We check in the version subkeys for the latest advinst version we find
                using (RegistryKey AdvInstPathKey = Registry.LocalMachine.OpenSubKey(
                    AdvInstConsts.AiPathRegistryVersionsPaths))
                {
                    if (AdvInstPathKey == null)
                    {
                        return string.Empty;
                    }

                    System.Version latestVersion = new System.Version(0, 0, 0, 0);
                    foreach (var subKeyName in AdvInstPathKey.GetValueNames())
                    {
                        // A value name that is not a valid version gives null and is skipped.
                        System.Version currentVersion = GetFullyDefinedVersion(subKeyName);
                        object advInstRootPathValue = AdvInstPathKey.GetValue(subKeyName);
                        string advInstRootPath = advInstRootPathValue != null ? advInstRootPathValue.ToString() : string.Empty;

                        // Versions whose directory is missing are skipped, so a newer version that
                        // has been uninstalled cannot shadow an older one that still exists.
                        if (currentVersion > latestVersion && Directory.Exists(advInstRootPath))
                        {
                            latestVersion = currentVersion;
                            AdvinstRootPath = advInstRootPath;
                        }
                    }
                }

                // Stays empty when no registered version has an existing directory.
                return AdvinstRootPath;
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
                System.Diagnostics.Trace.WriteLine(exception.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the exe path of the latest Advanced Installer. 
        /// </summary>
        /// <returns>The exe path based on the same scheme as GetGetLatestVerRootPath.
        /// Th path will be empty (String.Empty) if it is invalid  and there are no other Advanced Installer versions installed.
        /// </returns>
        public static string GetLatestVerExePath()
        {
            string AdvinstExePath = GetUserSpecifiedExePath();
            if (!string.IsNullOrEmpty(AdvinstExePath))
            {
                return AdvinstExePath;
            }

            string AdvinstRootPath = GetLatestVerRootPath();
            if (string.IsNullOrEmpty(AdvinstRootPath))
            {
                return string.Empty;
            }

            return Path.Combine(AdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppExe);
        }

        /// <summary>
        /// Gets the exe path of the latest Advanced Installer. 
        /// </summary>
        /// <returns>The exe path based on the same scheme as GetGetLatestVerRootPath is composed from the latest installed version.
        /// The path will be empty (String.Empty) if it is invalid  and there are no other Advanced Installer versions installed.
        /// </returns>
        public static string GetLatestVerComPath()
        {
            string AdvinstComPath = GetUserSpecifiedComPath();
            if (!string.IsNullOrEmpty(AdvinstComPath))
            {
                return AdvinstComPath;
            }

            string AdvinstRootPath = GetLatestVerRootPath();
            if (string.IsNullOrEmpty(AdvinstRootPath))
            {
                return string.Empty;
            }

            return Path.Combine(AdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppCom);
        }

        #endregion Get path to specific versions of Advanced Installer

        #region Define path based on an AIP file

        /// <summary>
        /// A missing file or unreadable XML throws out of GetAdvinstVerFromAip, because only the
        /// registry lookup is inside a try block.
        /// </summary>
        public static string GetRootPathBasedOnAip(string aAipFile)
        {
            return GetRootPath(GetAdvinstVerFromAip(aAipFile));
        }

        public static string GetExePathBasedOnAip(string aAipFile)
        {
            string AdvinstRootPath = GetRootPathBasedOnAip(aAipFile);
            if (string.IsNullOrEmpty(AdvinstRootPath))
            {
                return string.Empty;
            }

            return Path.Combine(AdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppExe);
        }

        public static string GetComPathBasedOnAip(string aAipFile)
        {
            string AdvinstRootPath = GetRootPathBasedOnAip(aAipFile);
            if (string.IsNullOrEmpty(AdvinstRootPath))
            {
                return string.Empty;
            }

            return Path.Combine(AdvinstRootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppCom);
        }

        #endregion Define path based on an AIP file

        #region Define path by checking specific registry keys

        #region AdvinstExe path

        public static string GetUserSpecifiedExePath()
        {
            try
            {
                string AdvinstExePath = string.Empty;
                using RegistryKey AdvinstKey =
                            Registry.CurrentUser.OpenSubKey(AdvInstConsts.ExtensionVsPathRegistry);
                if (AdvinstKey == null)
                {
                    return string.Empty;
                }

                object regValue = AdvinstKey.GetValue(AdvInstConsts.ExtensionAdvinstPathValue);
                if (regValue == null)
                {
                    return string.Empty;
                }

                AdvinstExePath = regValue.ToString();
                if (!File.Exists(AdvinstExePath))
                {
                    return string.Empty;
                }

                // The using declaration also closes the key on the early returns above.
                AdvinstKey.Close();

                return AdvinstExePath;
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
                System.Diagnostics.Trace.WriteLine(exception.StackTrace);
                return string.Empty;
            }
        }

        public static string GetUserSpecifiedComPath()
        {
            string AdvinstExePath = GetUserSpecifiedExePath();
            if (string.IsNullOrEmpty(AdvinstExePath))
            {
                return string.Empty;
            }

            string AdvinstDir = Path.GetDirectoryName(AdvinstExePath);
            string AdvinstComPath = AdvinstDir + Path.DirectorySeparatorChar + AdvInstConsts.AIAppCom;
            if (!File.Exists(AdvinstComPath))
            {
                return string.Empty;
            }

            return AdvinstComPath;
        }

        public static string GetUserSpecifiedRootPath()
        {
            string AdvinstExePath = GetUserSpecifiedExePath();
            if (string.IsNullOrEmpty(AdvinstExePath))
            {
                return string.Empty;
            }

            // The override points at the executable inside root\bin\x86\, so going three levels up
            // gives the root, for example C:\AI\bin\x86\advinst.exe gives C:\AI.
            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(AdvinstExePath)));
        }

        #endregion AdvinstExePath

        #endregion Define path by checking specific registry keys

        #region Compute major, minor, build, revision versions if matching AiPathRegistryVersionsPaths key

        private static System.Version GetFullyDefinedVersion(string aVersion)
        {
            System.Version currentVersion = null;
            // A name that is not a version gives null, which matches and outranks no version.
            if (!System.Version.TryParse(aVersion, out currentVersion))
                return null;

            return new System.Version(currentVersion.Major != -1 ? currentVersion.Major : 0,
                                      currentVersion.Minor != -1 ? currentVersion.Minor : 0,
                                      currentVersion.Build != -1 ? currentVersion.Build : 0,
                                      currentVersion.Revision != -1 ? currentVersion.Revision : 0);
        }

        private static System.Version GetFullyDefinedVersion(System.Version aVersion)
        {
            return new System.Version(aVersion.Major != -1 ? aVersion.Major : 0,
                                      aVersion.Minor != -1 ? aVersion.Minor : 0,
                                      aVersion.Build != -1 ? aVersion.Build : 0,
                                      aVersion.Revision != -1 ? aVersion.Revision : 0);
        }

        #endregion Compute major, minor, build, revision versions if matching AiPathRegistryVersionsPaths key
    
        #region Aip based functions

        private static System.Version GetAdvinstVerFromAip(string aAipFile)
        {
            // The default Version is 0.0, which does not match any padded registered version, so
            // GetRootPath falls back to the latest install.
            var aipVersion = new System.Version();
            using (XmlReader Reader = XmlReader.Create(aAipFile))
            {
                if (!Reader.ReadToFollowing("DOCUMENT"))
                {
                    return aipVersion;
                }

                string version = Reader.GetAttribute("version");
                if (version == null)
                {
                    return aipVersion;
                }

                // A version attribute that does not parse throws here.
                aipVersion = new System.Version(version);
            }

            return GetFullyDefinedVersion(aipVersion);
        }

        private static string GetRootPath(System.Version aVersion)
        {
            try
            {

                using (RegistryKey AdvInstPathKey = Registry.LocalMachine.OpenSubKey(
                    AdvInstConsts.AiPathRegistryVersionsPaths))
                {
                    string AdvinstRootPath = string.Empty;

                    // A specific root AI version is not installed?
                    if (AdvInstPathKey == null)
                    {
                        // With no versions key there is nothing to match, so the latest path is
                        // used, which may still come from the override or the machine-wide value.
                        return GetLatestVerRootPath();
                    }


                    foreach (var subKeyName in AdvInstPathKey.GetValueNames())
                    {
                        System.Version currentVersion = GetFullyDefinedVersion(subKeyName);

                        // Both sides are padded to four components, so the comparison is exact and
                        // 15.0 matches a value name of "15".
                        if (aVersion.Equals(currentVersion))
                        {
                            object regObjVal = AdvInstPathKey.GetValue(subKeyName);
                            if (regObjVal != null)
                            {
                                AdvinstRootPath = regObjVal.ToString();
                                break;
                            }
                        }
                    }


                    // A specific root AI version was not found among versions from registry. Possible causes:
                    // - a corresponding project was migrated to another configuration;
                    // - a project is build with an unsupported version (for example 33.0);
                    // - a corrupted .aip file;
                    if (string.IsNullOrEmpty(AdvinstRootPath))
                    {
                        // The project's own version is not installed, so the build uses whatever
                        // version is newest.
                        AdvinstRootPath = GetLatestVerRootPath();
                    }

                    return AdvinstRootPath;
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
                System.Diagnostics.Trace.WriteLine(exception.StackTrace);
                return string.Empty;
            }
        }

        #endregion Aip based functions
    }
}
