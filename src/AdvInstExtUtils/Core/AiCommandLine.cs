/*
 * Drives an external installer command-line tool to create, read, edit and build project files. It
 * either writes a batch of commands to a temporary Unicode command file and runs it with
 * "/execute", or passes a single command through switches such as "/edit" or "/NewProject". For
 * reads, each command string is paired with a setter delegate from the static tables at the end of
 * the class. AiUtils.ParseAipData splits the output back per command, and each value is handed to
 * a RawData or RawBuildData field, so command strings double as dictionary keys and must match
 * exactly. Writes consume SaveActions from a caller-owned list and end with Save. Any non-zero
 * exit code becomes an AiCommandLineException.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Selbedex.AdvInstExtUtils.AICommands;
using System.Text;
using Selbedex.AdvInstProjectEditor.DataAccess;
using System.Linq;
using AIPathFromRegistry = Selbedex.AdvInstVSIntegration.ExtUtils.AIPathFromRegistry;

namespace Selbedex.AdvInstExtUtils.Core
{
    public class AiCommandLine : IAdvInstCore
    {
        #region Helper constants
        private const string CMD_LIST_LANGUAGES = "/List -option langs";
        private const string CMD_AIP_CONTENT = "IsMsiPackage";
        private const string CMD_LICENSE_INFO = "GetLicInfo";
        private const string CMD_SAVE = "Save";
        /// <summary>
        /// The {3} slot takes the output file list already joined with '|' by
        /// SerializeOutputsCommands.
        /// </summary>
        private const string CMD_ADD_OUTPUT = "AddVsOutputGroup -project_id \"{0}\" -project_name \"{1}\" -output_group \"{2}\" -outputs \"{3}\"";
        private const string CMD_REMOVE_OUTPUT = "RemVsOutputGroup -project_id \"{0}\" -output_group \"{1}\"";
        private const string CMD_CREATE_BUILD = "AddBuild -name {0} -type {1}";
        private const string CMD_DELETE_BUILD = "DeleteBuild -name {0}";
        private const string CMD_SET_PLATFORMS = "SetUwpAppxPlaforms -buildname \"{0}\" -platforms \"{1}\"";
        private const string CMD_SET_PROJECT_TYPE = "SetProjectType -type {0}";
        private const string CMD_LIST_FILES = "ListFiles";
        private const string CMD_LIST_UWP_INFO = "ListUwpAppxApplications";
        private const string CMD_IMPORT_APPX = "ImportUwpAppx -file \"{0}\" -res_folder \"{1}\"";
        private const string CMD_LIST_UWP_APPS = "ListUwpAppxPlatforms";
        private const string CMD_SYNC_PROJECT = "SyncProjectOutputs -project_id \"{0}\" -project_name \"{1}\" -outputs \"{2}\" -uwp_app_exe \"{3}\"";
        /// <summary>
        /// This suffix is appended to per-build commands, and the resulting full string is also the
        /// lookup key for that build's output. That keeps the same base command distinct across
        /// builds.
        /// </summary>
        private const string BUILD_ARG = " -buildname {0}";
        #endregion
        
        /// <summary>
        /// Build type value passed to AddBuild and compared in GetReadBuildsCommands to decide
        /// whether a build also reads its target platforms.
        /// </summary>
        private const int UWP_BUILD_TYPE = 7;
        /// <summary>
        /// Queried in ExecuteTasks to decide whether the build command gets the -drop_content flag.
        /// </summary>
        private UwpSupportVersionChecker mUwpSupportVersionChecker = new UwpSupportVersionChecker();

        public AiCommandLine()
        {
        }

        /// <summary>
        /// Writes a ";aic" header line, then one command per line, to a fresh temp file in UTF-16
        /// (Encoding.Unicode) and returns its path. The caller owns the file and must delete it, as
        /// both callers do in a finally block.
        /// </summary>
        private string CreateAicFile(List<string> aCommands)
        {
            // Create a temp file
            string aicTempFile = Path.GetTempFileName();
            // The append flag is false, so the empty file that GetTempFileName created is
            // overwritten rather than extended.
            using (StreamWriter streamWriter = new StreamWriter(aicTempFile, false, Encoding.Unicode))
            {
                streamWriter.WriteLine(";aic");
                foreach (string cmd in aCommands)
                {
                    streamWriter.WriteLine(cmd);
                }
                streamWriter.Flush();
            }
            return aicTempFile;
        }

        private string GetAicOutputFromAip(string aAipFilePath, string aCommand)
        {
            // Wraps a single command in a one-element list so it goes through the same
            // command-file path as batches.
            return GetAicOutputFromAip(aAipFilePath, new List<string> { aCommand });
        }

        /// <summary>
        /// Builds "/execute "&lt;project&gt;" "&lt;command file&gt;"" and returns the tool's
        /// output. Failures surface from GetCommandOutput as AiCommandLineException.
        /// </summary>
        private string GetAicOutputFromAip(string aAipFilePath, List<string> aCommands)
        {
            var aicFile = CreateAicFile(aCommands);
            string cmds = string.Format("/execute \"{0}\" \"{1}\"", aAipFilePath, aicFile);
            try
            {
                return GetCommandOutput(cmds, aAipFilePath);
            }
            finally
            {
                // Runs whether GetCommandOutput returns or throws, so no command file is left
                // behind on failure.
                File.Delete(aicFile);
            }
        }
        
        /// <summary>
        /// Returns the output after a command was executed.
        /// </summary>
        /// <param name="aCommand"></param>
        /// <param name="aAipFilePath"></param>
        /// <returns></returns>
        private string GetCommandOutput(string aCommand, string aAipFilePath = "")
        {
            // The tool's install root is resolved again on every call rather than cached.
            var rootPath = AIPath.GetLatestVerRootPath();
            Execute execExe = new Execute(aCommand, rootPath, AICmndBase.ApplicationType.Com, false);
            int iRes = execExe.RunProcessAndWait();

            // Any non-zero exit code is an error. The exception carries the executable path, code,
            // captured output, the command line and the project path, which is empty for
            // project-less commands such as the language listing.
            if (iRes != 0)
            {
                throw new AiCommandLineException(execExe.ExecProcess.AiComPath, iRes, execExe.Output, aCommand, aAipFilePath);
            }
            return execExe.Output;
        }
        
        /// <summary>
        /// Mediator method between the command line API and the command line application.
        /// </summary>
        /// <param name="aAipFilePath"></param>
        /// <param name="aCommands"></param>
        /// <returns></returns>
        private string ExecuteAic(string aAipFilePath, List<string> aCommands)
        {            
            var aicFile = CreateAicFile(aCommands);
            string cmds = string.Format("/execute \"{0}\" \"{1}\"", aAipFilePath, aicFile);
            AICmndBase commandLineExe = new AICmndBase(cmds, AIPath.GetLatestVerRootPath(), AICmndBase.ApplicationType.Com);
            string strOutput;
            int iRetCode;
            try
            {
                iRetCode = commandLineExe.Execute(out strOutput);
            }
            finally
            {
                // The command file is deleted before the return code is checked, so it is gone
                // even when the exception below is thrown.
                File.Delete(aicFile);
            }
            if (iRetCode != 0)
            {
                throw new AiCommandLineException(commandLineExe.AiComPath, iRetCode, strOutput, aCommands, aAipFilePath);
            }
            return strOutput;
        }
        #region users instead of ExecuteAic
        /// <summary>
        /// Sends one command as "/edit "&lt;project&gt;" /&lt;command&gt;" with no temporary file.
        /// For example, SetProjectType -type X becomes /edit "p.aip" /SetProjectType -type X.
        /// </summary>
        private string ExecuteEditCommand(string aAipFilePath, string aCommand)
        {
            AICmndBase commandLineExe = new AICmndBase(string.Format("/edit \"{0}\" /{1}", aAipFilePath, aCommand), 
                AIPath.GetLatestVerRootPath(), AICmndBase.ApplicationType.Com);
            string strOutput = string.Empty;

            int iRetCode = commandLineExe.Execute(out strOutput);
            if (iRetCode == 0)
            {
                return strOutput;
            }

            throw new AiCommandLineException(commandLineExe.AiComPath, iRetCode, strOutput, aCommand, aAipFilePath);
        }

        #endregion

        /// <summary>
        /// Runs a batch and returns a map from each command string to its own output. Callers index
        /// that map with the exact strings they sent.
        /// </summary>
        private Dictionary<string, string> GetAipDataByCommands(string aAipFilePath, List<string> aCommands)
        {
            try
            {
                var output = GetAicOutputFromAip(aAipFilePath, aCommands);
                return AiUtils.ParseAipData(aCommands, output);
            }
            catch(AiCommandLineException e)
            {
                // The exception is rebuilt with the project path in its first argument and the
                // full command list, keeping the return code and output of the original failure.
                throw new AiCommandLineException(aAipFilePath, e.ReturnCode, e.Output, aCommands, aAipFilePath);
            }
        }
 
        #region Command building
        /// <summary>
        /// Formats each PerBuildWriteCommands template with its value, then appends the build
        /// suffix. For example, mAppDir "C:\App" and build "B1" give SetProperty APPDIR="C:\App"
        /// -buildname B1.
        /// </summary>
        private List<string> CreateWriteBuildCommands(RawBuildData aData)
        {
            var commands = new List<string>();

            foreach(var cmdKVP in PerBuildWriteCommands)
            {
                commands.Add(string.Format(cmdKVP.Key, cmdKVP.Value(aData)));
            }

            for(int i = 0; i < commands.Count; i++)
            {
                commands[i] = GetBuildCommand(commands[i], aData.mBuildName);
            }

            return commands;
        }

        /// <summary>
        /// Drains the caller's list front to back, so it is empty afterwards. Enumerable.First
        /// throws if an action has no entry in PerAIPWriteCommands. That is why Files and Platforms
        /// must be removed by the other command builders before this runs.
        /// </summary>
        private List<string> GetWriteAipCommands(RawData aData, List<SaveActions> aSaveActions)
        {
            var commands = new List<string>();

            while(aSaveActions.Count > 0)
            {
                var action = aSaveActions.First();
                var cmdActionStruct = PerAIPWriteCommands.First(ca => ca.Item1 == action);
                commands.Add(string.Format(cmdActionStruct.Item2, cmdActionStruct.Item3(aData)));
                aSaveActions.RemoveAt(0);
            }

            return commands;
        }
        #endregion

        #region Data Parsing
        /// <summary>
        /// Splits listing output on CR and LF, drops blank lines and drops the echoed "ListBuilds"
        /// line. For example, "ListBuilds\r\nDefaultBuild\r\nB2\r\n" gives [DefaultBuild, B2].
        /// </summary>
        private List<string> ParseBuildConfigs(string aBuildsList)
        {
            var builds = new List<string>();
            var rawBuilds = aBuildsList.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rawBuild in rawBuilds)
            {
                if(!rawBuild.Equals("ListBuilds"))
                {
                    builds.Add(rawBuild);
                }
            }
            return builds;
        }

        /// <summary>
        /// Emits output-group commands only when Files is requested. It then removes Files from the
        /// caller's list so the later GetWriteAipCommands call never looks it up.
        /// </summary>
        private List<String> GetUpdateOutputsCommands(List<AdvInstVsProject> aProjects, string aSolutionFullName, List<SaveActions> aChangesToMake)
        {
            if(!aChangesToMake.Contains(SaveActions.Files))
            {
                return new List<String>();
            }
            var cmds = GetUpdateOutputsCommands(aProjects, aSolutionFullName);
            aChangesToMake.Remove(SaveActions.Files);
            return cmds;
        }

        /// <summary>
        /// For each project and output group, a non-empty file list becomes an AddVsOutputGroup
        /// command and an empty one becomes RemVsOutputGroup.
        /// </summary>
        private List<String> GetUpdateOutputsCommands(List<AdvInstVsProject> aProjects, string aSolutionFullName)
        {
            var cmds = new List<string>();

            foreach(var project in aProjects)
            {
                foreach (var outputGroup in project.Groups)
                {
                    // The "B" format writes the GUID in braces, e.g. {xxxxxxxx-...}.
                    var guid = project.Guid.ToString("B");
                    if(outputGroup.Files.Count() > 0)
                    {
                        var serializedOutputs = SerializeOutputsCommands(outputGroup.Files);
                        // If every file entry is an empty string, the joined text is empty and no
                        // command is emitted for that group at all, not even a removal.
                        if (!String.IsNullOrEmpty(serializedOutputs))
                        {
                            var cmd = String.Format(CMD_ADD_OUTPUT, guid, project.Name, outputGroup.Name, serializedOutputs);
                            cmds.Add(cmd);
                        }
                    }
                    else
                    {
                        cmds.Add(String.Format(CMD_REMOVE_OUTPUT, guid, outputGroup.Name));
                    }
                }
            }

            return cmds;
        }

        /// <summary>
        /// Joins with '|', adding a separator only once the builder holds text, so leading empty
        /// entries vanish. For example, ["", "a"] gives "a", while ["a", "", "b"] gives "a||b".
        /// </summary>
        private string SerializeOutputsCommands(IEnumerable<string> aOutputs)
        {
            var builder = new StringBuilder();
            foreach (string output in aOutputs)
            {
                if (builder.Length != 0)
                {
                    builder.Append("|");
                }
                builder.Append(output);
            }
            return builder.ToString();
        }

        /// <summary>
        /// For example, "ListFiles" with build "B1" gives "ListFiles -buildname B1". The build name
        /// is not quoted.
        /// </summary>
        private string GetBuildCommand(string aCommand, string aBuildName)
        {
            return aCommand + string.Format(BUILD_ARG, aBuildName);
        }
        
        /// <summary>
        /// Returns full per-build commands mapped to their setters. A build of type UWP_BUILD_TYPE
        /// also gets ListUwpAppxPlatforms, stored in mTargetPlatforms.
        /// </summary>
        private Dictionary<string, Action<RawBuildData, string>> GetReadBuildsCommands(string aBuildName, int aBuildType)
        {
            var commands = new Dictionary<string, Action<RawBuildData, string>>();
            
            foreach(var kvp in PerBuildReadCommands)
            {
                commands.Add(GetBuildCommand(kvp.Key, aBuildName), kvp.Value);
            }

            if (aBuildType == UWP_BUILD_TYPE)
            {
                commands.Add(GetBuildCommand(CMD_LIST_UWP_APPS, aBuildName), (data, val) => data.mTargetPlatforms = val);
            }

            return commands;
        }
        
        private RawBuildData GetRawBuild(string aBuildName, int aBuildType, Dictionary<string, string> aCmdsRawData, Dictionary<string, Action<RawBuildData, string>> readBuildsCmds)
        {
            // Formatting an empty command gives just the suffix, e.g. " -buildname B1", which is
            // then matched against the ends of the output keys.
            var emptyBuildCmd = GetBuildCommand(string.Empty, aBuildName);
            var rawBuildData = new RawBuildData(aBuildName, aBuildType);

            // Keys are selected by suffix, so whole-project keys and other builds' keys are
            // skipped. Each selected key must also exist in readBuildsCmds, or the indexer throws.
            foreach(var infoCmd in aCmdsRawData.Where(d =>d.Key.EndsWith(emptyBuildCmd)))
            {
                readBuildsCmds[infoCmd.Key](rawBuildData, infoCmd.Value);
            }

            return rawBuildData;
        }

        /// <summary>
        /// Unlike SerializeOutputsCommands, String.Join keeps empty entries, so ["", "a"] gives
        /// "|a".
        /// </summary>
        private string SerializeOutputFiles(IEnumerable<string> aFiles)
        {
            return String.Join("|", aFiles);

        }
        #endregion
        #region IAdvInstCore Members

        /// <summary>
        /// Returns the list of languages supported by Advanced Installer
        /// </summary>
        /// <returns></returns>
        public string GetSupportedLanguages()
        {
            // Runs without a project file, so the exception path records an empty project path.
            return GetCommandOutput(CMD_LIST_LANGUAGES);

        }

        /// <summary>
        /// Returns the content type of an already loaded project
        /// </summary>
        /// <returns></returns>
        public string GetAipContentType(string aAip)
        {
            try
            {
                // IsMsiPackage is run against the project. If the echoed command name is present
                // in the trimmed output, only the text after it is returned.
                var cmdOutput = Execute.TrimWarnings(GetAicOutputFromAip(aAip, CMD_AIP_CONTENT));
                int aipIdx = cmdOutput.IndexOf(CMD_AIP_CONTENT);
                if (aipIdx != -1)
                {
                    cmdOutput = cmdOutput.Substring(aipIdx + CMD_AIP_CONTENT.Length);
                }
                return cmdOutput;
            }
            catch (Exception)
            {
                // Any failure, including a non-zero exit, yields an empty string instead of an
                // exception.
                return string.Empty;
            }

        }

        /// <summary>
        /// Returns the license information for Advanced Installer
        /// </summary>
        /// <returns></returns>
        public string GetLicenseInfo(string aAip)
        {
            try
            {
                string strOutput = GetAicOutputFromAip(aAip, CMD_LICENSE_INFO);
                return strOutput;
            }
            catch (Exception)
            {
                // The exception is rethrown unchanged, so callers see the AiCommandLineException
                // from the batch run.
                throw;
            }
        }

        /// <summary>
        /// Creates a new project
        /// </summary>
        /// <param name="aAipFilePath"></param>
        public void NewProject(string aAipFilePath, string aProjectType = "", string aLanguage = "", bool aOverwrite = true)
        {
            // Omitted options become empty strings, leaving extra spaces. For example,
            // NewProject("x.aip") gives /NewProject "x.aip"   -overwrite.
            string commands = string.Format("/NewProject \"{0}\" {1} {2} {3}",
                                            aAipFilePath,
                                            string.IsNullOrEmpty(aProjectType) ? string.Empty : string.Format("-type {0}", aProjectType),
                                            string.IsNullOrEmpty(aLanguage) ? string.Empty : string.Format("-lang {0}", aLanguage),
                                            aOverwrite ? "-overwrite" : string.Empty);

            var rootPath = AIPath.GetLatestVerRootPath();
            Execute execExe = new Execute(commands, rootPath, AICmndBase.ApplicationType.Com, false);
            int iRes = execExe.RunProcessAndWait();

            if (iRes != 0)
            {
                throw new AiCommandLineException(execExe.ExecProcess.AiComPath, iRes, execExe.Output, commands, aAipFilePath);
            }
        }

        public void NewUwpAppxProject(string aAipFilePath, string aLanguage, bool aOverwrite)
        {
            // The project type is "express" or "professional", depending on
            // AIPathFromRegistry.RunsExpressMode.
            NewProject(aAipFilePath, AIPathFromRegistry.RunsExpressMode() ? "express" : "professional", aLanguage, aOverwrite);
            string buildName = "BuildUwpAppX";
            string defaultBuild = "DefaultBuild";
            List<string> commands = new List<string>();

            // The UWP build is added before DefaultBuild is deleted, and Save persists both
            // changes in the same batch.
            commands.Add(string.Format(CMD_CREATE_BUILD, buildName, UWP_BUILD_TYPE));
            commands.Add(string.Format(CMD_DELETE_BUILD, defaultBuild));
            commands.Add(CMD_SAVE);
            ExecuteAic(aAipFilePath, commands);
        }

        public void NewProjectImport(string aFileToImport, string aAipFilePath, string aProjectType = "", string aLanguage = "", bool aOverwrite = true)
        {
            // Same optional-flag handling as NewProject, with the source file and target project
            // passed as -source and -project.
            string commands = string.Format("/NewProjectImport -source \"{0}\" -project \"{1}\" {2} {3} {4}",
                                            aFileToImport, aAipFilePath,
                                            string.IsNullOrEmpty(aProjectType) ? string.Empty : string.Format("-type {0}", aProjectType),
                                            string.IsNullOrEmpty(aLanguage) ? string.Empty : string.Format("-lang {0}", aLanguage),
                                            aOverwrite ? "-overwrite" : string.Empty);

            var rootPath = AIPath.GetLatestVerRootPath();
            Execute execExe = new Execute(commands, rootPath, AICmndBase.ApplicationType.Com, false);
            int iRes = execExe.RunProcessAndWait();

            if (iRes != 0)
            {
                throw new AiCommandLineException(execExe.ExecProcess.AiComPath, iRes, execExe.Output, commands, aAipFilePath);
            }
        }

        /// <summary>
        /// Loads the existing data from the AIP project and returns it.
        /// </summary>
        public RawData LoadData(string aAipFilePath, Dictionary<string, int> aBuilds)
        {
            // Gathers every build's read commands into one map. The builds are distinct keys in
            // aBuilds, so their suffixes differ and Add does not collide.
            var buildsReadCmds = new Dictionary<string, Action<RawBuildData, string>>();
            foreach (var b in aBuilds)
            {
                foreach(var bCmd in GetReadBuildsCommands(b.Key, b.Value))
                {
                    buildsReadCmds.Add(bCmd.Key, bCmd.Value);
                }
            }
            // Whole-project reads and all per-build reads go out in one batch, so the tool runs
            // once per load.
            var commands = new List<string>(PerAIPReadCommands.Keys);
            commands.AddRange(buildsReadCmds.Keys);
            var aipData = GetAipDataByCommands(aAipFilePath, commands);
            var rawData = new RawData();

            foreach (var cmdKVP in PerAIPReadCommands)
            {
                // Each setter is fed the output under its exact command key. A command missing
                // from the parsed output throws KeyNotFoundException.
                cmdKVP.Value(rawData, aipData[cmdKVP.Key]);
            }
            foreach (var b in aBuilds)
            {
                rawData.mBuilds.Add(GetRawBuild(b.Key, b.Value, aipData, buildsReadCmds));
            }
            return rawData;
        }

        public void SaveAipData(string aAipFilePath, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, string aSolution, RawData aData)
        {
            // With nothing to change, no batch runs, not even Save.
            if(aChangesToMake.Count == 0)
            {
                return;
            }

            // Order matters: output groups and platforms remove their actions before
            // GetWriteAipCommands, which throws on actions absent from PerAIPWriteCommands. The
            // caller's list is empty after this method.
            var commands = GetUpdateOutputsCommands(aProjects, aSolution, aChangesToMake);
            commands.AddRange(GetSaveTargetPlatformsCommands(aData.mBuilds, aChangesToMake));
            commands.AddRange(GetWriteAipCommands(aData, aChangesToMake));
            commands.Add(CMD_SAVE);

            ExecuteAic(aAipFilePath, commands);
        }
        
        /// <summary>
        /// Emits SetUwpAppxPlaforms only for builds with a non-empty platform string, then removes
        /// Platforms from the caller's list.
        /// </summary>
        private List<string> GetSaveTargetPlatformsCommands(List<RawBuildData> aBuilds, List<SaveActions> aChangesToMake)
        {
            var cmds = new List<string>();

            if (aChangesToMake.Contains(SaveActions.Platforms))
            {
                foreach (var build in aBuilds)
                {
                    if (string.IsNullOrEmpty(build.mTargetPlatforms))
                    {
                        continue;
                    }
                    cmds.Add(string.Format(CMD_SET_PLATFORMS, build.mBuildName, build.mTargetPlatforms));
                }
                aChangesToMake.Remove(SaveActions.Platforms);
            }

            return cmds;
        }

        /// <summary>
        /// Refreshes output groups, saves, then lists files for each named build. It returns build
        /// name to listing.
        /// </summary>
        public Dictionary<string, string> UpdateOutputFiles(string aAipFilePath, List<AdvInstVsProject> aProjects, string aSolution, List<string> aBuildNames)
        {
            Dictionary<string, string> buildOutputFilesMapping = new Dictionary<string, string>();

            // With no build names, nothing is sent, so output groups are not updated either.
            if (aBuildNames.Count == 0)
            {
                return buildOutputFilesMapping;
            }

            List<string> cmds = GetUpdateOutputsCommands(aProjects, aSolution, new List<SaveActions> {SaveActions.Files} );
            // Save is queued ahead of the ListFiles queries in the same batch.
            cmds.Add(CMD_SAVE);
            foreach (string rname in aBuildNames)
            {
                cmds.Add(GetBuildCommand(CMD_LIST_FILES, rname));
            }
            Dictionary<string, string> cmdsToData = GetAipDataByCommands(aAipFilePath, cmds);
            foreach (string rname in aBuildNames)
            {
                // The lookup key must be rebuilt exactly as sent, e.g. "ListFiles -buildname B1".
                buildOutputFilesMapping.Add(rname, cmdsToData[GetBuildCommand(CMD_LIST_FILES, rname)]);
            }

            return buildOutputFilesMapping;
        }

        /// <summary>
        /// Executes build tasks of a project
        /// </summary>
        public string ExecuteTasks(List<AdvInstVsProject> aVsProjects, string aAipFilePath, string aBuildName, string aOutputDir, bool aDoRebuild)
        {
            // Every output group is sent as UpdateVsOutputGroup even when its file list is empty,
            // unlike GetUpdateOutputsCommands. The value returned is the tool's raw output.
            List<string> cmds = new List<string>();

            //add output groups updates
            foreach (AdvInstVsProject project in aVsProjects)
            {
                foreach (OutputGroup outputGroup in project.Groups)
                {
                    string cmd = "UpdateVsOutputGroup " + 
                                    "-project_id \"" + project.Guid.ToString("B") + "\" " +
                                    "-project_name \"" +  project.Name + "\" " +
                                    "-output_group \"" + outputGroup.Name + "\" " +
                                    "-outputs \"" + SerializeOutputFiles(outputGroup.Files) + "\"";
                    
                    //add new output group command
                    cmds.Add(cmd);
                }
            }

            if (!String.IsNullOrEmpty(aOutputDir))
            {
                // set build location command
                string currentBuild = aBuildName == "All" ? String.Empty : aBuildName;
                string cmd = "SetOutputLocation -buildname \"" + currentBuild + "\" -path \"" + aOutputDir + "\"";

                cmds.Add(cmd);
            }

            // add build, rebuild command
            string buildCmd = aDoRebuild ? "rebuild" : "build";
            // For "All" or an empty name, no -buildslist is sent. For example, "Release" with
            // rebuild and import support gives rebuild -buildslist "Release" -drop_content.
            if (!String.IsNullOrEmpty(aBuildName) && aBuildName != "All")
            {
                buildCmd += " ";
                buildCmd += "-buildslist \"" + aBuildName + "\"";
            }

            if (mUwpSupportVersionChecker.IsUwpImportAvailable)
            {
                buildCmd += " -drop_content";
            }
            cmds.Add(buildCmd);

            return ExecuteAic(aAipFilePath, cmds);
        }

        /// <summary>
        /// One batch flushes pending changes, adds the build, saves, then reads the new build's
        /// settings into a fresh RawBuildData. The caller's aChangesToMake is drained as in
        /// SaveAipData.
        /// </summary>
        public RawBuildData CreateBuild(string aAipFilePath, string aBuildName, int aBuildType, List<SaveActions> aChangesToMake, List<AdvInstVsProject> aProjects, string aSolution, RawData aData)
        {
            var cmds = GetUpdateOutputsCommands(aProjects, aSolution, aChangesToMake);
            cmds.AddRange(GetSaveTargetPlatformsCommands(aData.mBuilds, aChangesToMake));
            cmds.AddRange(GetWriteAipCommands(aData, aChangesToMake));
            var rawBuild = new RawBuildData(aBuildName, aBuildType);

            var createBuildCmd = string.Format(CMD_CREATE_BUILD, aBuildName, aBuildType);
            cmds.Add(createBuildCmd);
            cmds.Add(CMD_SAVE);
            var readCmds = GetReadBuildsCommands(aBuildName, aBuildType);

            // Read commands follow Save in the batch, and their exact strings are the keys used to
            // pick the values out below.
            foreach(var infoCmd in readCmds.Keys)
            {
                cmds.Add(infoCmd);
            }
            var cmdsOutput = GetAipDataByCommands(aAipFilePath, cmds);

            foreach(var infoCmd in readCmds)
            {
                infoCmd.Value(rawBuild, cmdsOutput[infoCmd.Key]);
            }
            return rawBuild;
        }

        public void SetProjectType(string aAipFilePath, string aProjectType)
        {
            string projectTypeSetterCmd = String.Format(CMD_SET_PROJECT_TYPE, aProjectType);
            // Uses the single-command "/edit" path rather than a temporary command file.
            ExecuteEditCommand(aAipFilePath, projectTypeSetterCmd);
        }

        /// <summary>
        /// Returns build name mapped to its UWP application listing. A build name repeated in
        /// aUwpBuilds makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> GetUwpInfoPerBuild(string aAipFilePath, List<string> aUwpBuilds)
        {
            var output = new Dictionary<string, string>();
            var cmdsBuilds = new Dictionary<string, string>();

            foreach(var build in aUwpBuilds)
            {
                cmdsBuilds.Add(GetBuildCommand(CMD_LIST_UWP_INFO, build), build);
            }

            foreach(var rCmdInfo in GetAipDataByCommands(aAipFilePath, cmdsBuilds.Keys.ToList())) 
            {
                // Each output key is mapped back to the build name it was built from.
                output.Add(cmdsBuilds[rCmdInfo.Key], rCmdInfo.Value);
            }
            return output;
        }

        public RawData NewProjectImportUwpAppx(string aAipFilePath, string aAppxFileName)
        {
            NewProject(aAipFilePath, 
                AIPathFromRegistry.RunsExpressMode() ? "express" : "professional");
            var cmds = new List<string>();
            // The resource folder sits beside the project and is named after the package. For
            // example, C:\p\app.aip and pkg.appx give C:\p\pkg.
            string resDir = Path.Combine(Path.GetDirectoryName(aAipFilePath), Path.GetFileNameWithoutExtension(aAppxFileName));

            cmds.Add(string.Format(CMD_IMPORT_APPX, aAppxFileName, resDir));
            cmds.Add(CMD_SAVE);
            ExecuteAic(aAipFilePath, cmds);
            // Nothing is read back from the project, so the returned RawData holds only its
            // defaults.
            return new RawData();
        }

        public void SynchronizeProjectOutputs(string aAipFilePath, Guid aPrjGuid, string aPrjName, string aSerializedOutputs, string aUwpAppExe)
        {
            // aSerializedOutputs is inserted as given. The caller is responsible for its format.
            var cmds = new List<string>()
            {
                string.Format(CMD_SYNC_PROJECT, aPrjGuid.ToString("B"), aPrjName, aSerializedOutputs, aUwpAppExe),
                CMD_SAVE
            };
            ExecuteAic(aAipFilePath, cmds);
        }
        #endregion IAdvInstCore Members

        #region Aip Data Commands
        /// <summary>
        /// Base commands read once per build. The build suffix is added in GetReadBuildsCommands,
        /// and that full string becomes the output key.
        /// </summary>
        public static readonly Dictionary<string, Action<RawBuildData, string>> PerBuildReadCommands = new Dictionary<string, Action<RawBuildData, string>>
        {
            { "GetAppdir", (data, val) => data.mAppDir = val}, 
            { "GetShortcutdir", (data, val) => data.mShortcutDir = val},
            { "ListOsLc", (data, val) => data.mOsLC = val},
            { "ListSoftLc", (data, val) => data.mSoftLC = val},
            { "ListFiles", (data, val) => data.mFiles = val}
        };

        /// <summary>
        /// Whole-project reads sent unchanged, so each key here is also the lookup key into the
        /// parsed output.
        /// </summary>
        public static readonly Dictionary<string, Action<RawData, string>> PerAIPReadCommands = new Dictionary<string, Action<RawData, string>>
        {
            {"GetProperty ProductName", (data, val) => data.mProductName = val},
            {"GetProperty ProductVersion", (data, val) => data.mProductVersion = val},
            {"GetProperty Manufacturer", (data, val) => data.mCompanyName = val},
            {"GetProperty ARPURLINFOABOUT", (data, val) => data.mProductUrl = val},
            {"GetProperty ARPURLUPDATEINFO", (data, val) => data.mUpdateUrl = val},
            {"GetProperty ARPHELPLINK", (data, val) => data.mSupportUrl = val},
            {"GetProperty ARPHELPTELEPHONE", (data, val) => data.mSupportPhone = val},
            {"GetProperty ARPCONTACT", (data, val) => data.mContact = val},
            {"GetProperty ARPCOMMENTS", (data, val) => data.mComments = val},
            {"GetIcon", (data, val) => data.mIconPath = val},
            {"ListDialogs", (data, val) => data.mInstallDialogs = val},
            {"GetProperty ProductCode", (data, val) => data.mProductCode = val},
            {"GetProperty UpgradeCode", (data, val) => data.mUpgradeCode = val}
        };

        /// <summary>
        /// {0} is replaced by the build's value, and the build suffix is appended afterwards.
        /// </summary>
        public static readonly Dictionary<string, Func<RawBuildData, string>> PerBuildWriteCommands = new Dictionary<string, Func<RawBuildData, string>>()
        {
            { "SetProperty APPDIR=\"{0}\"", data => data.mAppDir},
            { "SetProperty SHORTCUTDIR=\"{0}\"", data => data.mShortcutDir}
        };

        /// <summary>
        /// Maps a SaveActions value to its command template and value getter. Only actions listed
        /// here can pass through GetWriteAipCommands.
        /// </summary>
        public static readonly List<Tuple<SaveActions, string, Func<RawData, string>>> PerAIPWriteCommands = new List<Tuple<SaveActions, string, Func<RawData, string>>>()
        {
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.ProductName, "SetProperty ProductName=\"{0}\"", data => data.mProductName),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.Version, "SetVersion \"{0}\"", data => data.mProductVersion),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.Manufacturer, "SetProperty Manufacturer=\"{0}\"", data => data.mCompanyName),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.UrlAboutInfo, "SetProperty ARPURLINFOABOUT=\"{0}\"", data => data.mProductUrl),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.UrlUpdateInfo, "SetProperty ARPURLUPDATEINFO=\"{0}\"", data => data.mUpdateUrl),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.UrlHelp, "SetProperty ARPHELPLINK=\"{0}\"", data => data.mSupportUrl),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.TelephoneHelp, "SetProperty ARPHELPTELEPHONE=\"{0}\"", data => data.mSupportPhone),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.Contact, "SetProperty ARPCONTACT=\"{0}\"", data => data.mContact),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.Comments, "SetProperty ARPCOMMENTS=\"{0}\"", data => data.mComments),
            new Tuple<SaveActions, string, Func<RawData, string>>(SaveActions.Icon, "SetIcon -icon \"{0}\"", data => data.mIconPath)
        };
        #endregion Aip Data Commands
    }
    
}
