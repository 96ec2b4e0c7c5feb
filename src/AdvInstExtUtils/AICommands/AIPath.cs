/*
 * Finds the installer tool's installation root, and the paths of its two executables under that
 * root's bin\x86 folder. AIPathFromRegistry checks three sources in order: a per-user executable
 * setting, then one machine-wide root value, then per-version machine entries, where the highest
 * parsed version whose directory exists wins. The project-based variants read the version on a
 * project file's DOCUMENT element and look for an exact registry match, falling back to the latest
 * install. Registry failures are traced and become empty strings, and AIPath turns a miss into
 * null.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Xml;
using System.IO;
using System.Diagnostics;

namespace Selbedex.AdvInstExtUtils.AICommands
{
    /// <summary>
    /// Class for retrieving the path where Advanced Installer is installed
    /// </summary>
    public class AIPath
    {
        /// <summary>
        /// The percent signs let ExpandEnvironmentVariables substitute the variable. If it is
        /// unset, the text comes back unchanged and the Directory.Exists check below fails.
        /// </summary>
        private const string kAdvinstRootEnvVar = @"%AdvancedInstallerRoot%";

        public static string GetLatestVerRootPath()
        {
            //first try getting it from the registry
            string path = Selbedex.AdvInstVSIntegration.ExtUtils.AIPathFromRegistry.GetLatestVerRootPath();
            // Directory.Exists is false for an empty or null path, so an empty result from the
            // registry lookup falls through to the environment variable.
            if (Directory.Exists(path))
                return path;

            //Otherwise try and see if the path has been set as an environment variable
            path = Environment.ExpandEnvironmentVariables(kAdvinstRootEnvVar);
            if (Directory.Exists(path))
                return path;

            //Otherwise return null
            return null;
        }
    }

    public class AIPathFromRegistry
    {
        private const string kAdvancedInstallerRegistryPathValue = "Advanced Installer Path";
        /// <summary>
        /// The user's own setting wins first. The root value is accepted only if its bin\x86 folder
        /// holds the console executable, and only after that are the per-version entries scanned.
        /// The result is an empty string, never null, when nothing is found.
        /// </summary>
        public static string GetLatestVerRootPath()
        {
            string aipPath = GetUserSpecifiedRootPath();
            if (!String.IsNullOrEmpty(aipPath))
            {
                return aipPath;
            }


            try
            {
                string rootDir = String.Empty;
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selbedex\Advanced Installer\"))
                {
                    if (key == null)
                    {
                        return String.Empty;
                    }

                    object value = key.GetValue(kAdvancedInstallerRegistryPathValue);
                    if (value == null)
                    {
                        return String.Empty;
                    }
                    
                    rootDir = value.ToString();
                    // A root that fails this probe is still kept in rootDir. If the per-version
                    // key exists but no entry qualifies, this unverified value is what gets
                    // returned.
                    if (File.Exists(Path.Combine(rootDir,@"bin\x86\", "AdvancedInstaller.com")))
                    {
                        return rootDir;
                    }
                }

                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selbedex\Advanced Installer\Installation Path\"))
                {
                    if (key == null)
                        return String.Empty;

                    Version maximumVersion = new Version(0, 0, 0, 0);

                    foreach (string version in key.GetValueNames())
                    {
                        Version parsedVersion = GetFullyDefinedVersion(version);
                        object objVersion = key.GetValue(version);
                        // A value with no data gives an empty path, which Directory.Exists
                        // rejects, so such an entry cannot win.
                        string path = objVersion != null ? objVersion.ToString() : string.Empty;
                        if (parsedVersion > maximumVersion && Directory.Exists(path))
                        {
                            maximumVersion = parsedVersion;
                            rootDir = path;
                        }
                    }
                }

                return rootDir;
            }
            catch (Exception aEx)
            {
                // Any exception is written to the trace listeners and reported as an empty string,
                // the same result as no install found.
                Trace.WriteLine(aEx.Message);
                Trace.WriteLine(aEx.StackTrace);
                return String.Empty;
            }
        }       

        /// <summary>
        /// The user-specified executable has already been checked for existence; the path built
        /// from the root is not checked.
        /// </summary>
        public static string GetLatestVerExePath()
        {
            string exePath = GetUserSpecifiedExePath();
            if (!string.IsNullOrEmpty(exePath))
            {
                return exePath;
            }

            string rootPath = GetLatestVerRootPath();
            if (String.IsNullOrEmpty(rootPath))
                return string.Empty;

            return Path.Combine(rootPath, @"bin\x86\", "advinst.exe");
        }

        public static string GetLatestVerComPath()
        {
            string comPath = GetUserSpecifiedComPath();
            if (!string.IsNullOrEmpty(comPath))
            {
                return comPath;
            }

            string rootPath = GetLatestVerRootPath();
            if (String.IsNullOrEmpty(rootPath))
                return string.Empty;

            return Path.Combine(rootPath, @"bin\x86\", "AdvancedInstaller.com");
        }

        public static string GetRootPathBasedOnAip(string aAipFile)
        {
            // Exceptions from reading the project file are not caught here and reach the caller.
            // These include a missing file, malformed XML, or a version attribute that Version
            // cannot parse.
            return GetRootPath(GetAdvinstVerFromAip(aAipFile));
        }

        public static string GetExePathBasedOnAip(string aAipFile)
        {
            string rootPath = GetRootPathBasedOnAip(aAipFile);

            if (String.IsNullOrEmpty(rootPath)) 
                return string.Empty;

            return Path.Combine(rootPath, @"bin\x86\", "advinst.exe");
        }

        public static string GetComPathBasedOnAip(string aAipFile)
        {
            string rootPath = GetRootPathBasedOnAip(aAipFile);
            

            if (String.IsNullOrEmpty(rootPath))
                return string.Empty;

            return Path.Combine(rootPath, @"bin\x86\", "AdvancedInstaller.com");
        }

        /// <summary>
        /// Returns the per-user AdvinstPath value only if it names an existing file. A missing key,
        /// a missing value, a missing file or an exception gives an empty string.
        /// </summary>
        public static string GetUserSpecifiedExePath()
        {
            try
            {
                string path = string.Empty;

                // The using declaration disposes the key on every path.
                using RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Selbedex\Advanced Installer\Extension for VS\");
                if (key == null)
                {
                    return String.Empty;
                }

                object value = key.GetValue("AdvinstPath");
                if (value == null)
                {
                    return String.Empty;
                }

                path = value.ToString();
                if(!File.Exists(path))
                {
                    return String.Empty;
                }

                key.Close();

                return path;
            }
            catch (Exception aEx)
            {
                Trace.WriteLine(aEx.Message);
                Trace.WriteLine(aEx.StackTrace);
                return String.Empty;
            }
        }

        public static string GetUserSpecifiedComPath()
        {
            //just get Advinst path and substitute AdvinstPath.exe with AdvancedInstaller.com
            string exePath = GetUserSpecifiedExePath();
            string advInstPath = String.Empty;

            if (string.IsNullOrEmpty(exePath))
            {
                return string.Empty;
            }

            // The console executable is expected in the same directory as the user-chosen
            // executable.
            advInstPath = string.Concat(Path.GetDirectoryName(exePath), Path.DirectorySeparatorChar, "AdvancedInstaller.com");

            if (!File.Exists(advInstPath))
            {
                return string.Empty;
            }
            return advInstPath;
        }

        public static string GetUserSpecifiedRootPath()
        {
            string exePath = GetUserSpecifiedExePath();
            if (string.IsNullOrEmpty(exePath))
            {
                return string.Empty;
            }

            // Climbs three levels to match the root\bin\x86\file layout used elsewhere, so
            // C:\Tool\bin\x86\advinst.exe becomes C:\Tool.
            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(exePath)));
        }

        private static Version GetFullyDefinedVersion(string aVersion)
        {
            Version objVersion = null;
            // A name that is not a version gives null, which matches and outranks no version.
            if (!Version.TryParse(aVersion, out objVersion))
                return null;

            // Version reports missing components as -1. They are set to 0 so versions with
            // different component counts still compare and match, for example "17.2" becomes
            // 17.2.0.0.
            return new Version(objVersion.Major != -1 ? objVersion.Major : 0,
                objVersion.Minor != -1 ? objVersion.Minor : 0,
                objVersion.Build != -1 ? objVersion.Build : 0,
                objVersion.Revision != -1 ? objVersion.Revision : 0);
        }

        private static Version GetFullyDefinedVersion(Version aVersion)
        {
            return new Version(aVersion.Major != -1 ? aVersion.Major : 0,
                aVersion.Minor != -1 ? aVersion.Minor : 0,
                aVersion.Build != -1 ? aVersion.Build : 0,
                aVersion.Revision != -1 ? aVersion.Revision : 0);
        }

        private static Version GetAdvinstVerFromAip(string aAipFile)
        {
            // new Version() is 0.0, with build and revision -1. It is returned unnormalized when
            // DOCUMENT or its version attribute is missing, so it equals no registry entry and
            // GetRootPath falls back to the latest install.
            Version verToExport = new Version();
            using (XmlReader xmlReader = XmlReader.Create(aAipFile))
            {
                if (!xmlReader.ReadToFollowing("DOCUMENT"))
                {
                    return verToExport;
                }
                string docVerAsString = xmlReader.GetAttribute("version");

                if (docVerAsString == null)
                {
                    return verToExport;
                }

                verToExport = new Version(docVerAsString);
            }

            return GetFullyDefinedVersion(verToExport);
        }


        /// <summary>
        /// Takes the first registry entry whose normalized version equals aVersion and has data.
        /// With no per-version key, no match, or only empty entries, it returns
        /// GetLatestVerRootPath instead.
        /// </summary>
        private static string GetRootPath(Version aVersion)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selbedex\Advanced Installer\Installation Path\"))
                {
                    string rootPath = String.Empty;

                    if (key == null)
                        return GetLatestVerRootPath();

                    foreach (string regVer in key.GetValueNames())
                    {
                        Version regVerT = GetFullyDefinedVersion(regVer);

                        // Equals is called on aVersion, so a null regVerT from a non-version name
                        // just yields false. The matched directory is not checked for existence.
                        if (aVersion.Equals(regVerT))
                        {
                            object value = key.GetValue(regVer);
                            if (value != null)
                            {
                                rootPath = value.ToString();
                                break;
                            }
                        }
                    }

                    if (String.IsNullOrEmpty(rootPath))
                    {
                        rootPath = GetLatestVerRootPath();
                    }

                    return rootPath;
                }
            }
            catch (Exception aEx)
            {
                Trace.WriteLine(aEx.Message);
                Trace.WriteLine(aEx.StackTrace);
                return String.Empty;
            }            
        }

        /// <summary>
        /// True only when the machine-wide Express value's text is "1"; a DWORD of 1 also prints as
        /// "1". A missing key or value, any other text, or an exception gives false.
        /// </summary>
        public static bool RunsExpressMode()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Selbedex\Advanced Installer\"))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    object value = key.GetValue("Express");
                    if(value == null)
                    {
                        return false;
                    }

                    return value.ToString() == "1";
                }
            }
            catch (Exception aEx)
            {
                Trace.WriteLine(aEx.Message);
                Trace.WriteLine(aEx.StackTrace);
                return false;
            }
        }
    }
}
