using System;
using System.Diagnostics;
using System.IO;
using Selbedex.AdvInstExtUtils.AICommands;
using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstExtUtils.Core
{
    /// <summary>
    /// Tells whether the latest installed tool can import UWP content when it builds.
    /// </summary>
    public class UwpSupportVersionChecker
    {
        /// <summary>
        /// Kept in four-part form, like the version boundaries of AdvInstConsts.
        /// </summary>
        public static readonly Version kUwpImportSupportVersion = new Version("14.0.0.0");

        /// <summary>
        /// False where no tool is found.
        /// </summary>
        public bool IsUwpImportAvailable
        {
            get
            {
                string rootPath = AIPath.GetLatestVerRootPath();
                if (rootPath == null)
                {
                    return false;
                }

                string exePath = Path.Combine(rootPath, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppExe);
                if (!File.Exists(exePath))
                {
                    return false;
                }

                FileVersionInfo exeVersion = FileVersionInfo.GetVersionInfo(exePath);
                return new Version(exeVersion.FileMajorPart, exeVersion.FileMinorPart, exeVersion.FileBuildPart, exeVersion.FilePrivatePart)
                    >= kUwpImportSupportVersion;
            }
        }
    }
}
