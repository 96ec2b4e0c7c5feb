using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selbedex.AdvInstExtUtils.Core;
using System.Runtime.InteropServices;
using Selbedex.AdvInstProjectEditor;
using Microsoft.Build.Utilities;
using System.IO;
using Selbedex.AdvInstExtUtils.AICommands;

namespace Selbedex.AdvInstExtUtils.Core.COM
{
    /// <summary>
    /// The class Encapsulating the Advanced Installer COM API
    /// </summary>
    public class AiCom : IAdvInstCore
    {
        #region Constants
        /// <summary>
        /// The name of the AiProps to set the product name. Usage SetProperty(PROP_PROD_NAME, "Product Name");
        /// </summary>
        public const string PROP_PROD_NAME              = "ProductName";

        /// <summary>
        /// The name of the AiProps to set the product code. Usage SetProperty(PROP_PROD_CODE, "YOUR-GUID-GOES-HERE");
        /// </summary>
        public const string PROP_PROD_CODE              = "ProductCode";

        /// <summary>
        /// The name of the AiProps to set the upgrade code. Usage SetProperty(PROP_UPGRADE_CODE, "YOUR-GUID-GOES-HERE");
        /// </summary>
        public const string PROP_UPGRADE_CODE           = "UpgradeCode";

        /// <summary>
        /// The name of the AiProps to set the manufacturer. Usage SetProperty(PROP_PROD_CODE, "Manufacturer");
        /// </summary>
        public const string PROP_MANUFACTURER           = "Manufacturer";

        /// <summary>
        /// The name of the AiProps to set the url for more info
        /// </summary>
        public const string PROP_ARPURLINFOABOUT        = "ARPURLINFOABOUT";

        /// <summary>
        /// The name of the AiProps to set the url for product updates
        /// </summary>
        public const string PROP_ARPURLUPDATEINFO       = "ARPURLUPDATEINFO";

        /// <summary>
        /// The name of the AiProps to set the support url
        /// </summary>
        public const string PROP_ARPHELPLINK            = "ARPHELPLINK";

        /// <summary>
        /// The name of the AiProps to set the support telephone number
        /// </summary>
        public const string PROP_ARPHELPTELEPHONE       = "ARPHELPTELEPHONE";

        /// <summary>
        /// The name of the AiProps to set the support contact e-mail
        /// </summary>
        public const string PROP_ARPCONTACT             = "ARPCONTACT";

        /// <summary>
        /// The name of the AiProps to set the additional product comments
        /// </summary>
        public const string PROP_ARPCOMMENTS            = "ARPCOMMENTS";

        /// <summary>
        /// The name of the AiProps to set the installation directory for msi builds
        /// </summary>
        public const string PROP_APPDIR                 = "APPDIR";

        /// <summary>
        /// The name of the AiProps to set the shortcut directory for msi builds
        /// </summary>
        public const string PROP_SHORTCUTDIR            = "SHORTCUTDIR";

        /// <summary>
        /// Read through GetProperty when loading, while saving goes through SetVersion instead.
        /// </summary>
        public const string PROP_VERSION                = "ProductVersion";

        /// <summary>
        /// Command-line switch for registering a local COM server.
        /// </summary>
        public const string ProcessComRegServerParam = "/RegServer";
        #endregion

        #region Fields
        private static string mCurrentAip;

        /// <summary>
        /// Static, so every AiCom instance shares one COM server and whichever project is loaded in
        /// it, and mCurrentAip, the path of that project.
        /// </summary>
        private static IAdvancedInstallerCOM mAiCore;

        private static AdvancedInstallerCOM mAdvinst;
        #endregion

        #region Constructor & initialization
        /// <summary>
        /// The proxy/stub must be registered before the COM object is created; otherwise the cast
        /// to the interface can fail across processes.
        /// </summary>
        static AiCom()
        {
            int obj;
            NativeMethods.LocalRegisterProxyStub(out obj);
            mAdvinst = new AdvancedInstallerCOM();
            mAiCore = (IAdvancedInstallerCOM)mAdvinst;
        }
        #endregion
        #region IAdvInstCore Members
        /// <summary>
        /// Settings and outputs are pushed before AddBuild, so the new build is created against the
        /// updated project.
        /// </summary>
        public RawBuildData CreateBuild(string aAipFilePath, string aBuildName, int aBuildType, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, string aSolution, RawData aData)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            this.UpdateData(aData);
            this.UpdateProjectsOutputs(aProjects, aSolution);

            // Each existing build gets its own platforms before the new build is added.
            foreach (RawBuildData buildData in aData.mBuilds)
            {
                mAiCore.SetUwpAppxPlaforms(buildData.mBuildName, buildData.mTargetPlatforms);                
            }
           
            mAiCore.AddBuild(aBuildName, aBuildType.ToString());

            // Reads the build back from the server so callers get its stored state rather than the
            // arguments.
            return GetBuildData(aBuildName, aBuildType);
        }

        /// <summary>
        /// Build runs as a rebuild when aDoRebuild is true; the result is always empty.
        /// </summary>
        public string ExecuteTasks(List<AdvInstVsProject> aVsProjects, string aAipFilePath, string aBuildName,
            string aOutputDir, bool aDoRebuild)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            foreach (AdvInstVsProject vsProject in aVsProjects)
            {
                foreach (OutputGroup outputGroup in vsProject.Groups)
                {
                    // "B" formats the GUID with braces, e.g. {xxxxxxxx-...}, which is how projects
                    // are keyed on the server.
                    mAiCore.UpdateVsOutputGroup(vsProject.Guid.ToString("B"), vsProject.Name, outputGroup.Name,
                        this.SerializeOutputFiles(outputGroup.Files));
                }
            }

            mAiCore.SetOutputLocation(aBuildName, aOutputDir);

            mAiCore.Build(aBuildName, aDoRebuild);

            return string.Empty;
        }

        public string GetAipContentType(string aAipFilePath)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            return mAiCore.IsMsiPackage();
        }

        public string GetLicenseInfo(string aAipFilePath)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            return mAiCore.GetLicInfo();
        }

        /// <summary>
        /// Needs no loaded project, so no EnsureProjectLoaded call here.
        /// </summary>
        public string GetSupportedLanguages()
        {
            return mAiCore.ListLanguages();
        }

        public Dictionary<string, string> GetUwpInfoPerBuild(string aAipFilePath, List<string> aUwpBuilds)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            Dictionary<string, string> uwpInfo = new Dictionary<string, string>();

            foreach (string buildName in aUwpBuilds)
            {
                // Add throws on a duplicate build name in aUwpBuilds.
                uwpInfo.Add(buildName, mAiCore.ListUwpAppxApplications(buildName));
            }

            return uwpInfo;
        }

        public RawData LoadData(string aAipFilePath, Dictionary<string, int> aBuilds)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            return this.GetData(aBuilds);
        }

        public void NewProject(string aAipFilePath, string aProjectType, string aLanguage, bool aOverwrite)
        {
            // Empty arguments become empty strings, so the server receives no -type or -lang
            // switch; e.g. "enterprise" becomes "-type enterprise".
            string projectType = String.IsNullOrEmpty(aProjectType) ? string.Empty : String.Format("-type {0}", aProjectType);
            string cmdLanguage = String.IsNullOrEmpty(aLanguage) ? string.Empty : String.Format("-lang {0}", aLanguage);

            mAiCore.NewProject(aAipFilePath, projectType, cmdLanguage, aOverwrite);
            // The new file may replace the loaded project, so the next call loads it again.
            mCurrentAip = null;
        }

        /// <summary>
        /// Only loads aFileToImport; the other parameters are not used.
        /// </summary>
        public void NewProjectImport(string aFileToImport, string aAip, string aProjectType, string aLanguage, bool aOverwrite)
        {
            this.EnsureProjectLoaded(aFileToImport);
        }

        public RawData NewProjectImportUwpAppx(string aAipFilePath, string aAppxFileName)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            // The import folder sits beside the AIP and is named after the appx, e.g. C:\p\a.aip
            // with App.appx gives C:\p\App.
            string aipFolderPath = Path.Combine(Path.GetDirectoryName(aAipFilePath), Path.GetFileNameWithoutExtension(aAppxFileName));

            mAiCore.ImportUwpAppx(aAppxFileName, aipFolderPath);

            // Returns an empty RawData, not data read from the imported project.
            return new RawData();
        }

        public void NewUwpAppxProject(string aAipFilePath, string aLanguage, bool aOverwrite)
        {
            this.NewProject(aAipFilePath, "professional", aLanguage, aOverwrite);

            this.EnsureProjectLoaded(aAipFilePath);
            
            // The UWP build is added before the default build is deleted, so the project never has
            // zero builds.
            string uwpBuildName = "BuildUwpAppX";
            string defaultBuildName = "DefaultBuild";

            mAiCore.AddBuild(uwpBuildName, ((int)BuildTypes.UWPAPPX_TYPE).ToString());

            mAiCore.DeleteBuild(defaultBuildName);
        }

        public void SaveAipData(string aAipFilePath, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, string aSolution, RawData aData)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            this.UpdateData(aData);
            this.UpdateProjectsOutputs(aProjects, aSolution);
        }

        /// <summary>
        /// Both of these only load the project and make no further change.
        /// </summary>
        public void SetProjectType(string aAipFilePath, string aProjectType)
        {
            this.EnsureProjectLoaded(aAipFilePath);
        }

        public void SynchronizeProjectOutputs(string aAipFilePath, Guid aPrjGuid, string aPrjName, string aSerializedOutputs, string aUwpAppExe)
        {
            this.EnsureProjectLoaded(aAipFilePath);
        }

        /// <summary>
        /// Outputs are synced first so the returned file lists include them; a duplicate build name
        /// makes Add throw.
        /// </summary>
        public Dictionary<string, string> UpdateOutputFiles(string aAipFilePath, List<AdvInstVsProject> aProjects, string aSolution, List<string> aBuildNames)
        {
            this.EnsureProjectLoaded(aAipFilePath);

            this.UpdateProjectsOutputs(aProjects, aSolution);

            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (string buildName in aBuildNames)
            {
                result.Add(buildName, mAiCore.GetBuildFiles(buildName));
            }

            return result;
        }
        #endregion

        /// <summary>
        /// The load is skipped while the same path stays current. If loading fails, the exception
        /// reaches the caller and the next call loads again.
        /// </summary>
        private void EnsureProjectLoaded(string aAipFilePath)
        {
            if(mCurrentAip != aAipFilePath)
            {
                try
                {
                    mAiCore.LoadProject(aAipFilePath);
                    mCurrentAip = aAipFilePath;
                }
                catch
                {
                    mCurrentAip = null;
                    throw;
                }
            }
        }

        /// <summary>
        /// A group with no files is removed from the project instead of being added empty;
        /// aSolutionFullName is not used.
        /// </summary>
        private void UpdateProjectsOutputs(List<AdvInstVsProject> aProjects, string aSolutionFullName)
        {
            foreach (AdvInstVsProject project in aProjects)
            {
                foreach (OutputGroup outputGroup in project.Groups)
                {
                    if (outputGroup.Files.Count() > 0)
                    {
                        string outputFileRows = SerializeOutputsCommands(outputGroup.Files);

                        mAiCore.AddVsOutputGroup(project.Guid.ToString("B"), project.Name, outputGroup.Name, outputFileRows);
                    }
                    else
                    {
                        mAiCore.RemoveVsOutputGroup(project.Guid.ToString("B"), outputGroup.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Every property is written, including null ones, and the icon is set only when a path is
        /// given.
        /// </summary>
        private void UpdateData(RawData aData)
        {
            mAiCore.SetVersion(aData.mProductVersion);

            if (!String.IsNullOrEmpty(aData.mIconPath))
            {
                mAiCore.SetIcon(aData.mIconPath);
            }

            mAiCore.SetProperty(PROP_PROD_NAME, aData.mProductName);
            mAiCore.SetProperty(PROP_MANUFACTURER, aData.mCompanyName);
            mAiCore.SetProperty(PROP_ARPURLINFOABOUT, aData.mProductUrl);
            mAiCore.SetProperty(PROP_ARPURLUPDATEINFO, aData.mUpdateUrl);
            mAiCore.SetProperty(PROP_ARPHELPLINK, aData.mSupportUrl);
            mAiCore.SetProperty(PROP_ARPHELPTELEPHONE, aData.mSupportPhone);
            mAiCore.SetProperty(PROP_ARPCONTACT, aData.mContact);
            mAiCore.SetProperty(PROP_ARPCOMMENTS, aData.mComments);

            mAiCore.SetProperty(PROP_PROD_CODE, aData.mProductCode);
            mAiCore.SetProperty(PROP_UPGRADE_CODE, aData.mUpgradeCode);

            foreach (RawBuildData buildData in aData.mBuilds)
            {
                this.UpdateData(buildData);
            }
        }

        /// <summary>
        /// Only UWP builds have per-build settings pushed; other build types are left unchanged.
        /// </summary>
        private void UpdateData(RawBuildData aData)
        {
            if ((int)BuildTypes.UWPAPPX_TYPE == aData.mBuildType)
            {
                mAiCore.SetUwpAppxPlaforms(aData.mBuildName, aData.mTargetPlatforms);
            }
        }

        /// <summary>
        /// Joins with "|" and no separator at the ends, e.g. a.dll,b.pdb gives "a.dll|b.pdb"; same
        /// result as SerializeOutputFiles.
        /// </summary>
        private string SerializeOutputsCommands(IEnumerable<string> aOutputs)
        {
            StringBuilder outputsRows = new StringBuilder();
            foreach (string output in aOutputs)
            {
                if(outputsRows.Length != 0)
                {
                    outputsRows.Append("|");
                }

                outputsRows.Append(output);
            }

            return outputsRows.ToString();
        }

        private RawData GetData(Dictionary<string, int> aBuilds)
        {
            RawData result = new RawData();

            result.mComments = mAiCore.GetProperty(PROP_ARPCOMMENTS);
            result.mContact = mAiCore.GetProperty(PROP_ARPCONTACT);
            result.mIconPath = mAiCore.GetIcon();
            result.mCompanyName = mAiCore.GetProperty(PROP_MANUFACTURER);
            result.mInstallDialogs = mAiCore.ListDialogs();
            result.mProductCode = mAiCore.GetProperty(PROP_PROD_CODE);
            result.mProductName = mAiCore.GetProperty(PROP_PROD_NAME);
            result.mProductUrl = mAiCore.GetProperty(PROP_ARPURLINFOABOUT);
            result.mProductVersion = mAiCore.GetProperty(PROP_VERSION);
            result.mSupportPhone = mAiCore.GetProperty(PROP_ARPHELPTELEPHONE);
            result.mSupportUrl = mAiCore.GetProperty(PROP_ARPHELPLINK);
            result.mUpdateUrl = mAiCore.GetProperty(PROP_ARPURLUPDATEINFO);
            result.mUpgradeCode = mAiCore.GetProperty(PROP_UPGRADE_CODE);

            foreach (KeyValuePair<string, int> build in aBuilds)
            {
                result.mBuilds.Add(GetBuildData(build.Key, build.Value));
            }

            return result;
        }

        /// <summary>
        /// mFiles is fetched twice with the second read kept.
        /// </summary>
        private RawBuildData GetBuildData(string aBuildName, int aBuildType)
        {
            RawBuildData result = new RawBuildData(aBuildName, aBuildType);

            result.mAppDir = mAiCore.GetAppdir(aBuildName);
            result.mShortcutDir = mAiCore.GetShortcutdir(aBuildName);
            result.mFiles = mAiCore.GetBuildFiles(aBuildName);
            result.mOsLC = mAiCore.ListOsLc(aBuildName);
            result.mSoftLC = mAiCore.ListSoftLc(aBuildName); 
            
            if((int)BuildTypes.UWPAPPX_TYPE == aBuildType)
            {
                result.mTargetPlatforms = mAiCore.ListUwpAppxPlatforms(aBuildName);
            }

            result.mFiles = mAiCore.GetBuildFiles(aBuildName);

            return result;
        }

        private string SerializeOutputFiles(IEnumerable<string> aFiles)
        {
            return string.Join("|", aFiles);
        }
    }
}
