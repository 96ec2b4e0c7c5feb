using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Linq;

using Microsoft.Win32;
using Selbedex.AdvInstProjectEditor.DataAccess;

namespace Selbedex.AdvInstVSIntegration.ExtUtils
{
    /// <summary>
    /// Registry-based lookup of the installed tool, together with its install and license state.
    /// </summary>
    public class AIPathFromRegistry
    {
        #region Public API

        public enum AdvinstState
        {
            None,           // Inconsistent state. An error occurred while checking
            NotInstalled,   // Advinst is not installed
            FloatingLicense,// Advinst is installed but it has a Floating License type
            Ready           // Advinst is installed and has a valid license
        }
        /// <summary>
        /// Sentinel for "no version found"; callers compare against this instance by reference.
        /// </summary>
        public static readonly Version kInvalidVersion = new Version();

        public static AdvinstState GetAdvinstState()
        {
            // An empty path makes File.Exists false, so a missing install is reported as
            // NotInstalled.
            if (!File.Exists(GetLatestVerExePath()))
            {
                return AdvinstState.NotInstalled;
            }

            IniFileReader SettingsReader = new IniFileReader(Environment.ExpandEnvironmentVariables(
                           @"%ProgramData%\Selbedex\Advanced Installer\Settings.ais"));
            // The value "2" in the shared settings file marks a floating license.
            if (SettingsReader.ReadIniValue("Settings", "License Registration Mode") == "2") //LICENSE_FLOATING
            {
                return AdvinstState.FloatingLicense;
            }

            return AdvinstState.Ready;
        }

        #endregion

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
            string ComputedAdvinstRootPath = GetUserSpecifiedRootPath();
            if (!string.IsNullOrEmpty(ComputedAdvinstRootPath))
            {
                return ComputedAdvinstRootPath;
            }

            try
            {
                // The latest version is resolved through the versions key; an empty key yields
                // kInvalidVersion and therefore an empty path.
                return GetRootPath(GetLatestAdvinstVer());
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
                System.Diagnostics.Trace.WriteLine(exception.StackTrace);
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the highest Advanced Installer version found registered by the installer(s)
        /// </summary>
        /// <returns>The advinst Version object (from advinst 12.7) or a Version created from the registry key names</returns>
        public static Version GetLatestAdvinstVer()
        {
            // The versions key is read twice, once for the count and once for Max.
            if (GetAvailableVersions().Count == 0)
                return kInvalidVersion;
            return GetAvailableVersions().Max();
        }

        public static List<Version> GetAvailableVersions()
        {
            using (RegistryKey AdvInstPathKey = Registry.LocalMachine.OpenSubKey(AdvInstConsts.AiPathRegistryVersionsPaths))
            {
                var result = new List<Version>();
                if (AdvInstPathKey == null)
                {
                    return result;
                }

                foreach(var subKeyName in AdvInstPathKey.GetValueNames())
                {
                    Version version = GetFullyDefinedVersion(subKeyName);
                    // Value names that are not valid versions are skipped here instead of
                    // throwing.
                    if (version != null)
                        result.Add(version);
                }
                return result;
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

            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(AdvinstExePath)));
        }

        #endregion AdvinstExePath

        #endregion Define path by checking specific registry keys

        #region Compute major, minor, build, revision versions if matching AiPathRegistryVersionsPaths key

        private static System.Version GetFullyDefinedVersion(string aVersion)
        {
            System.Version currentVersion = null;
            // TryParse rejects malformed names, so one bad registry entry does not break the whole
            // scan.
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

        public static Version GetAdvinstVerFromAip(string aAipFile)
        {
            // A missing or invalid project file falls back to the newest installed version rather
            // than failing.
            if(!File.Exists(aAipFile) || !AiUtils.IsValidAip(aAipFile))
                return GetLatestAdvinstVer();

            using (XmlReader Reader = XmlReader.Create(aAipFile))
            {
                Reader.ReadToFollowing("DOCUMENT");
                // A DOCUMENT element without a version attribute makes the Version constructor
                // throw.
                return GetFullyDefinedVersion(new System.Version(Reader.GetAttribute("version")));
            }
        }

        private static string GetRootPath(System.Version aVersion)
        {
            // This is a reference check, so only the shared kInvalidVersion instance
            // short-circuits; a parsed 0.0 version still goes through the lookup.
            if (aVersion == kInvalidVersion)
                return string.Empty;

            try
            {
                using (RegistryKey AdvInstPathKey = Registry.LocalMachine.OpenSubKey(
                    AdvInstConsts.AiPathRegistryVersionsPaths))
                {
                    if (AdvInstPathKey == null)
                    {
                        return string.Empty;
                    }

                    string AdvinstRootPath = string.Empty;

                    foreach (var subKeyName in AdvInstPathKey.GetValueNames())
                    {
                        System.Version currentVersion = GetFullyDefinedVersion(subKeyName);

                        // The first registered version equal to the requested one wins; a null
                        // value is skipped and the scan continues.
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
                    if (string.IsNullOrEmpty(AdvinstRootPath) && aVersion != GetLatestAdvinstVer())
                    {
                        // When the requested version is missing, the newest one is used instead;
                        // the newest one itself, when its value is empty, gives an empty path.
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
    
        public static bool RunsExpressMode()
        {
            try
            {
                using (RegistryKey AdvinstKey =
                            Registry.LocalMachine.OpenSubKey(AdvInstConsts.AiPathRegistry))
                {
                    if (AdvinstKey == null)
                    {
                        return false;
                    }

                    object regValue = AdvinstKey.GetValue(AdvInstConsts.AIExpress);
                    // Express mode is on only when the value's text is exactly "1".
                    return regValue != null && regValue.ToString() == "1";
                }
            }
            catch (Exception exception)
            {
                System.Diagnostics.Trace.WriteLine(exception.Message);
                System.Diagnostics.Trace.WriteLine(exception.StackTrace);
                return false;
            }

        }
    }
    
}
