using System;
using System.Collections.Generic;
using System.Linq;
using Selbedex.AdvInstProjectEditor;

namespace Selbedex.AdvInstExtUtils.Core
{
    /// <summary>
    /// The interface serving as a base class for all inheritors of AdvInstCore class
    /// </summary>
    public interface IAdvInstCore
    {
        /// <summary>
        /// Gets the string of all languages supported by Advanced Installer
        /// </summary>
        /// <returns>The string containing the languages</returns>
        string GetSupportedLanguages();
        /// <summary>
        /// Returns the server's IsMsiPackage result as a string.
        /// </summary>
        string GetAipContentType(string aAipFilePath);
        string GetLicenseInfo(string aAipFilePath);
        void NewProject(string aAipFilePath, string aProjectType, string aLanguage, bool aOverwrite);
        void NewUwpAppxProject(string aAipFilePath, string aLanguage, bool aOverwrite);
        void NewProjectImport(string aFileToImport, string aAip, string aProjectType, string aLanguage, bool aOverwrite);
        RawData LoadData(string aAipFilePath, Dictionary<string, int> aBuilds);
        void SaveAipData(string aAipFilePath, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, string aSolution, RawData aData);
            
        /// <summary>
        /// Updates the lists of files from the given output groups
        /// </summary>
        /// <param name="aAipFilePath">The full path to the AIP</param>
        /// <param name="aProjects">List of projects</param>
        /// <param name="aSolution">Full path to Solution file</param>
        /// <param name="aBuildNames">List of build names that need to be updated</param>
        /// <returns>The build files data</returns>
        Dictionary<string, string> UpdateOutputFiles(string aAipFilePath, List<AdvInstVsProject> aProjects, string aSolution,
            List<string> aBuildNames);

        /// <summary>
        /// The returned string is empty in AiCom.
        /// </summary>
        string ExecuteTasks(List<AdvInstVsProject> aVsProjects, string aAipFilePath, string aBuildName,
            string aOutputDir, bool aDoRebuild);

        /// <summary>
        /// Takes the same inputs as SaveAipData, which are saved before the build is added.
        /// </summary>
        RawBuildData CreateBuild(string aAipFilePath, string aBuildName, int aBuildType, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, 
            string aSolution, RawData aData);

        void SetProjectType(string aAipFilePath, string aProjectType);

        /// <summary>
        /// Maps each build name to its UWP application list; names must be unique.
        /// </summary>
        Dictionary<string, string> GetUwpInfoPerBuild(string aAipFilePath, List<string> aUwpBuilds);

        RawData NewProjectImportUwpAppx(string aAipFilePath, string aAppxFileName);
        /// <summary>
        /// AiCom only loads the AIP for this call.
        /// </summary>
        void SynchronizeProjectOutputs(string aAipFilePath, Guid aPrjGuid, string aPrjName, string aSerializedOutputs, string aUwpAppExe);
    }
}
