/*
 * Constants shared by the extension: project property names, command-line templates, item metadata
 * names, output group names, registry locations, executable names and version thresholds. The
 * registry locations are properties, not constants, because their root depends on whether the
 * process is 32-bit or 64-bit. The version thresholds and the output group list are read-only
 * statics built once. Templates with {0}-style placeholders are meant for string.Format, which
 * fills in the quoted paths and names.
 */
using System;
using System.Collections.Generic;

namespace Selbedex.AdvInstVSIntegration.ExtUtils
{
    public static class AdvInstConsts
    {
        #region Vs Property names

        public const string PROPPRODUCTNAME = "ProductName";
        public const string PROPPRODUCTVERSION = "ProductVersion";
        public const string PROPPRODUCTCODE = "ProductCode";
        public const string PROPUPGRADECODE = "UpgradeCode";
        public const string PROPMANUFACTURER = "Manufacturer";
        public const string PROPURLABOUT = "ARPURLINFOABOUT";
        public const string PROPURLUPDATE = "ARPURLUPDATEINFO";
        public const string PROPURLHELP = "ARPHELPLINK";
        public const string PROPHELPPHONE = "ARPHELPTELEPHONE";
        public const string PROPCONTACT = "ARPCONTACT";
        public const string PROPCOMMENTS = "ARPCOMMENTS";

        #endregion Vs Property names

        public const string ProjectName     = "Advanced Installer";
        public const string LanguageName    = "AIProject";
        public const string DefaultName     = "AI Setup Project";
        public const string VersionNumber = "24.2";
        public const string VersionNumberEx = "24.2.0.0";

        // Advanced Installer properties names
        public const string DefaultCfgName              = "All";
        /// <summary>
        /// Bare command words, unlike the slash-prefixed templates below.
        /// </summary>
        public const string AdvinstBuildCmd             = "build";
        public const string AdvinstRebuildCmd           = "rebuild";
        /// <summary>
        /// The path is wrapped in quotes so spaces survive. string.Format with a path C:\My
        /// Setup\a.aip gives /build "C:\My Setup\a.aip".
        /// </summary>
        public const string AdvinstBuildCmdLineTemplate = @"/build ""{0}""";
        public const string AdvinstReBuildCmdLineTemplate = @"/rebuild ""{0}""";
        public const string AdvinstCmdLineTemplate = @"-buildslist {0}";
        /// <summary>
        /// Starts with a space so it can be appended directly to a command line that is already
        /// built.
        /// </summary>
        public const string AdvinstCmdLineVsDebug = " -drop_content";
        public const string AdvinstUseCustomAipTemplate = "UseCustomAipTemplate";

        // Advanced installer special commands
        public const string AdvinstUpdateVsOutputGroupCmd = @"UpdateVsOutputGroup -project_id ""{0}"" -project_name ""{1}"" -output_group ""{2}"" -outputs ""{3}""";
        public const string AdvinstRemoveVsOutputGroupCmd = @"RemVsOutputGroup -project_id ""{0}"" -output_group ""{1}""";
        public const string AdvinstSetOutputCmd = @"SetOutputLocation -buildname ""{0}"" -path ""{1}""";
        public const string AdvinstSetPackageNameCmd = @"SetPackageName ""{0}"" -buildname ""{1}"""; // command to use when PackageName metadata is not empty

        //VSOutputGroup Item Metadata names
        public const string CopyLocalMetadata = "CopyLocal";
        public const string NuGetSourceTypeMetadata = "NuGetSourceType";
        public const string FrameworkFileMetadata = "FrameworkFile";
        public const string FullPathMetadata = "FullPath";
        public const string RootProjectMetadata = "RootProject";
        public const string ConfigurationMetadata = "Configuration";
        public const string PlatformMetadata = "Platform";
        public const string ProjectMetadata = "Project";
        public const string NameMetadata = "Name";
        public const string ProjectFileMetadata = "ProjectFile";
        public const string OutputGroupMetadata = "OutputGroup";
        public const string MSBuildSourceProjectFileMetadata = "MSBuildSourceProjectFile";
        public const string OriginalItemSpecMetadata = "OriginalItemSpec";
        public const string ProjectGuidMetadata = "ProjectGuid";
        public const string ProjectNameMetadata = "ProjectName";
        public const string CreateShortcutMetadata = "CreateShortcut";
        public const string TargetPathMetadata = "TargetPath";
        public const string DetectedMetadata = "Detected";

        //Other constants
        public const string OutputGroupPathSep = "|";
        public const string HasMapKeySep = "#";

        /// <summary>
        /// All of these output group names except OutputGrpTargetPath also appear in
        /// SupportedOutputsGroups.
        /// </summary>
        public const string OutputGrpReferences = "References";
        public const string OutputGrpPrimary = "PrimaryOutput";
        public const string OutputGrpWebsite = "WebsiteOutput";
        public const string OutputGrpContent = "ContentOutput";
        public const string OutputGrpLocalizedResources = "LocalizedResourcesOutput";
        public const string OutputGrpSymbols = "SymbolsOutput";
        public const string OutputGrpDocumentation = "DocumentationOutput";
        public const string OutputGrpComTypeLibrary = "ComTypeLibraryOutput";
        public const string OutputGrpPublish = "PublishOutput";
        public const string OutputGrpTargetPath = "TargetPath";
        public const string ProjPropertyOutputPath = "OutputPath";
        public const string ProjPropertyPackageName = "PackageName";

        
        /// <summary>
        /// A 64-bit process (IntPtr.Size 8) names WOW6432Node explicitly, so it reads the same keys
        /// a 32-bit process reaches through registry redirection.
        /// </summary>
        public static string AiPathRegistry
        {
            get
            {
                if (IntPtr.Size != 4)
                {
                    return @"SOFTWARE\WOW6432Node\Selbedex\Advanced Installer\";
                }

                return @"SOFTWARE\Selbedex\Advanced Installer\";
            }
        }
        
        // Extension data
        public const string AdvinstLogHeader          = "[ADV_INST] ";
        public const int    MSIBUILDTYPE              = 0;
        public const int    UWPBUILDTYPE              = 7;
        public const string UWPBUILDNAME              = "BuildUwpAppX";

        // Advanced installer specific consts
        public const string AdvInstFullAppName          = "advinst.exe";
        public const string AdvInstComAppName          = "AdvancedInstaller.com";
        public const string AdvInstFileExt              = ".aip";
        /// <summary>
        /// Returned by AICmndBase's run methods when no exit code could be obtained, because the
        /// process was missing or starting or reading it threw.
        /// </summary>
        public const int GenericError                   = -10000;

        public static string AiPathRegistryVersionsPaths
        {
            // Values under this key are named by version strings and hold root directories;
            // AIPathFromRegistry parses the names with Version.TryParse. Plain concatenation works
            // because AiPathRegistry ends in a backslash.
            get { return AdvInstConsts.AiPathRegistry + "Installation Path\\"; }
        }
        
        //VS extension constants
        public const string AicHeader                   = ";aic";   // Advanced installer aic file header   
        
        //registry keys
        public const string AiPathLatest = "Advanced Installer Path";
        public const string ExtensionVsPathSubKey       = @"Extension for VS\";
        
        /// <summary>
        /// Read from the current-user hive. Its AdvinstPath value holds a full exe path, and
        /// AIPathFromRegistry climbs three directory levels from it, through the file, x86 and bin,
        /// to reach the root.
        /// </summary>
        public static string ExtensionVsPathRegistry    
        {
            get { return AiPathRegistry + ExtensionVsPathSubKey; }
        }

        public const string ExtensionAdvinstPathValue   = "AdvinstPath";
        
        //executables
        public const string AIAppExe             = AdvInstFullAppName;
        
        public const string AdvinstProcessName    = "advinst";
        public const string AIAppCom             = AdvInstComAppName;

        public static readonly Version ComSupportedVersion = new Version("15.0.0.0");
        public static readonly Version AdvinstPublishSupportVersion = new System.Version("18.3.0.0");
        /// <summary>
        /// Placed between a root directory and AIAppExe or AIAppCom when Path.Combine builds
        /// executable paths from a root.
        /// </summary>
        public const string AiFixedSubPath = @"bin\x86\";
        public const string AIExpress = "Express";

        /// <summary>
        /// Contains all the output group that are currently supported.
        /// Some new output groups are added in order to support more project types.
        /// </summary>
        public static readonly List<string> SupportedOutputsGroups = new List<string>()
        {
            OutputGrpPrimary,
            OutputGrpReferences,
            OutputGrpContent,
            OutputGrpDocumentation,
            OutputGrpLocalizedResources,
            OutputGrpSymbols,
            OutputGrpComTypeLibrary,
            OutputGrpWebsite,
            OutputGrpPublish
        };

        /// <summary>
        /// Contains all the installer types that are supported by the VS extension.
        /// </summary>
        public static readonly int[] SupportedBuildTypes = { MSIBUILDTYPE, 1, UWPBUILDTYPE };      
    }
}
