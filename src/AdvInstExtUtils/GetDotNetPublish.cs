/*
 * Runs a dotnet publish for each project item and reports the published files as installer
 * outputs. Execute first maps each Project GUID to its TargetPath. Then, per project, it either
 * reports that target path as a publish output (detection mode) or does a full publish. For a full
 * publish it builds a folder publish profile from the OutputsToImport metadata or a matching
 * .pubxml, settles the publish folder via PreparePublishDir, writes the profile to a temporary
 * .pubxml with GeneratePublishProfileFile, and runs Restore then Publish through the MSBuild task.
 * Every non-.pdb file under the publish folder becomes an output item tagged with OutputGroup and
 * ProjectFile, and the temporary files are deleted whether or not the publish succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selbedex.AdvInstVSIntegration.ExtUtils;
using Selbedex.AdvInstVSIntegration.ProjectEditor.ViewModel.ProjectDesigner.ProjectOutputs;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;
using Microsoft.Build.Tasks;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    public class GetDotNetPublish : Task
    {
        /// <summary>
        /// Each ItemSpec is a project file, absolute or relative to ProjectDir. Its Project,
        /// Configuration, Platform and OutputsToImport metadata are read, and the item itself is
        /// handed to the inner MSBuild call.
        /// </summary>
        [Required]
        public ITaskItem[] Projects { get; set; }

        /// <summary>
        /// These items are the DotNet projects' outputs (i.e target path output)
        /// They can be used to map a DotNet project to its own publish folder in case
        /// Publish folder cannot be retrieved and does not exit.
        /// </summary>
        [Required]
        public ITaskItem[] TargetPaths { get; set; }

        /// <summary>
        /// Path to the ".aip" file
        /// </summary>
        [Required]
        public string ProjectDir { get; set; }


        /// <summary>
        /// Detection mode is on only when this equals "True" exactly, the result of
        /// true.ToString(); "true" or "TRUE" leave it off and a full publish runs.
        /// </summary>
        public string Detection { get; set; }

        /// <summary>
        /// Assigned only after every project has been processed, so an exception from any project
        /// leaves it unset.
        /// </summary>
        [Output]
        public ITaskItem[] ProjectOutputs { get; set; }

        private const string kPublishTarget = "Publish";
        private const string kRestoreTarget = "Restore";

        private const string kPublishProfileProp = "PublishProfileFullPath";
        /// <summary>
        /// Folder name used beside a project's target path when the profile's publish folder cannot
        /// be created.
        /// </summary>
        private const string kAdvinstPublishDir = "advinst_publish";
        private const string kAssemblyNameProp = "AssemblyName";
        /// <summary>
        /// When this project property evaluates to true, GeneratePublishProfileFile omits Platform,
        /// PublishSingleFile and PublishTrimmed and keeps SelfContained at True.
        /// </summary>
        private const string kPublishAotProp = "PublishAot";


        /// <summary>
        /// One serializer instance serves every project in a run.
        /// </summary>
        private FolderPublishProfileSerializer mProfileSerializer = new FolderPublishProfileSerializer();
        /// <summary>
        /// Maps Project GUID to target path, ignoring case. The first TargetPath item per GUID
        /// wins, and Execute adds an assumed entry for any project lacking one, which
        /// PreparePublishDir later uses for its fallback folder.
        /// </summary>
        private Dictionary<string, string> mTargetPathsByProjGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public override bool Execute()
        {
            // With no projects the task succeeds at once and ProjectOutputs is not assigned.
            if (Projects == null || !Projects.Any())
            {
                return true;
            }

            bool detection = (Detection == true.ToString());
            List<ITaskItem> resultingOutput = new List<ITaskItem>();
            
            #region Preprocess TargetPath metadata
            if (TargetPaths != null)
            {
                foreach (ITaskItem item in TargetPaths)
                {
                    string projGuid = item.GetMetadata("Project");
                    // A later TargetPath item with an already seen GUID is ignored.
                    if (mTargetPathsByProjGuid.ContainsKey(projGuid) == false)
                    {
                        mTargetPathsByProjGuid.Add(projGuid, item.ItemSpec);
                    }
                }
            }
            #endregion

            foreach (ITaskItem item in Projects)
            {
                string projectFilePath = item.ItemSpec;

                Uri res = null;
                // A relative project path is resolved against ProjectDir; the trailing separator
                // makes the Uri treat ProjectDir as a folder, not a file to replace.
                if (Uri.TryCreate(projectFilePath, UriKind.Absolute, out res) == false)
                {
                    res = new Uri(new Uri(ProjectDir + Path.DirectorySeparatorChar), projectFilePath);
                    projectFilePath = res.LocalPath;
                }

                string projGuid = item.GetMetadata("Project");
                // A project with no TargetPath item gets an assumed "<project
                // dir>\<AssemblyName>.dll" output, which is recorded as its TargetPath so later
                // lookups by GUID succeed.
                if (mTargetPathsByProjGuid.ContainsKey(projGuid) == false)
                {
                    // Example: C:\src\App\App.csproj with AssemblyName App gives
                    // C:\src\App\App.dll. This item is added in both detection and publish mode.
                    string assemblyName = MSBuildOutputsManager.GetProjectFromFile(projectFilePath).GetPropertyValue(kAssemblyNameProp);
                    assemblyName = Path.Combine(Path.GetDirectoryName(projectFilePath), assemblyName);
                    assemblyName += ".dll";
                    TaskItem assemblyItem = new TaskItem(assemblyName);
                    assemblyItem.SetMetadata("OutputGroup", "TargetPath");
                    assemblyItem.SetMetadata("ProjectFile", projectFilePath);
                    resultingOutput.Add(assemblyItem);
                    mTargetPathsByProjGuid.Add(projGuid, assemblyName);
                }

                if (detection)
                {
                    // Detection stops here: the target path is reported as a PublishOutput item
                    // and nothing is restored or published.
                    resultingOutput.Add(CreateOutput(projectFilePath, mTargetPathsByProjGuid[projGuid]));
                    continue;
                }

                string config = item.GetMetadata("Configuration");
                string platform = item.GetMetadata("Platform");
                string desiredOutputGroup = item.GetMetadata("OutputsToImport");
                // The profile starts from the settings serialized in OutputsToImport.
                FolderPublishProfile profile = mProfileSerializer.DeserializeFromOutputGroup(desiredOutputGroup);

                List<string> temporaryFiles = new List<string>();
                // Throws FileNotFoundException, outside the try below, when OutputsToImport names
                // a profile that no .pubxml under the project folder matches; that ends the whole
                // task.
                string publishProfileFile = GetPublishFile(projectFilePath, desiredOutputGroup);
                if (!String.IsNullOrEmpty(publishProfileFile))
                {
                    FolderPublishProfile fileProfile = mProfileSerializer.LoadFromFile(publishProfileFile, config, platform);

                    // A null load keeps the OutputsToImport profile, and an equal one changes
                    // nothing.
                    if (fileProfile != null && fileProfile.Equals(profile) == false)
                    {
                        // Use the user selected profile (from the design view)
                        profile = fileProfile;
                    }
                }

                // Any failure inside propagates and ends the task, but the finally block still
                // removes this project's temporary files.
                try
                {
                    // Set a valid publish dir
                    PreparePublishDir(profile, projectFilePath, projGuid);


                    // Get a temporary publish file path
                    string tempPublishFileName = Path.GetTempFileName();
                    // The file created by GetTempFileName keeps its .tmp name, so both it and the
                    // .pubxml path written below are deleted later.
                    temporaryFiles.Add(tempPublishFileName);
                    // Example: ...\tmpA1B2.tmp becomes ...\tmpA1B2.pubxml in the same temp folder;
                    // GeneratePublishProfileFile writes that second path.
                    tempPublishFileName = Path.ChangeExtension(tempPublishFileName, ".pubxml");

                    // Generate a publish profile file
                    GeneratePublishProfileFile(projectFilePath, config, platform, profile, tempPublishFileName);
                    temporaryFiles.Add(tempPublishFileName);

                    // Refresh the version properties from the project file on disk
                    Project projInstance = MSBuildOutputsManager.GetProjectFromFile(projectFilePath);
                    using (ProjectCollection pc = new ProjectCollection())
                    {
                        // A separate ProjectCollection evaluates the file afresh. Its FileVersion
                        // and Version are copied onto the Project returned by GetProjectFromFile,
                        // and the collection is disposed when the block ends.
                        Project loadedProj = pc.LoadProject(projectFilePath);
                        projInstance.SetProperty("FileVersion", loadedProj.GetPropertyValue("FileVersion"));
                        projInstance.SetProperty("Version", loadedProj.GetPropertyValue("Version"));
                    }

                    // Run msbuild task
                    MSBuild msbuildInvoker = new MSBuild();
                    // Sharing this task's BuildEngine runs the inner Restore and Publish inside
                    // the same build, reporting through the same engine.
                    msbuildInvoker.BuildEngine = this.BuildEngine;
                    // Restore runs before Publish in the same call, so restored packages are in
                    // place when Publish runs.
                    msbuildInvoker.Targets = new string[] { kRestoreTarget, kPublishTarget };
                    msbuildInvoker.Projects = new ITaskItem[] { item };
                    string configProp = "Configuration=" + config;
                    string publishProfileFileProp = kPublishProfileProp + "=" + tempPublishFileName;
                    // Only Configuration and the profile path are passed as global properties.
                    // Platform and the other publish settings, where written, come from the
                    // generated .pubxml.
                    msbuildInvoker.Properties = new string[] { configProp, publishProfileFileProp };
                    // A failed publish throws, so no later project is processed.
                    if (msbuildInvoker.Execute() == false)
                    {
                        throw new Exception($"Failed to publish project \"{projectFilePath}\"");
                    }

                    string publishDir = profile.PublishDir;
                    // PublishDir is the folder settled by PreparePublishDir. Every file in it and
                    // its subfolders is listed, and .pdb files are dropped whatever the case of
                    // their extension.
                    string[] files = Directory.GetFiles(publishDir, "*.*", SearchOption.AllDirectories);
                    resultingOutput.AddRange
                        (files.Where(pf => !string.Equals(Path.GetExtension(pf), ".pdb", StringComparison.InvariantCultureIgnoreCase))
                        .Select(file => CreateOutput(projectFilePath, file)));
                }
                finally
                {
                    foreach (var tmpFile in temporaryFiles)
                    {
                        if (File.Exists(tmpFile))
                        {
                            try
                            {
                                // Deletion errors are swallowed, so one locked file neither hides
                                // the publish result nor stops cleanup of the remaining files.
                                File.Delete(tmpFile);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            ProjectOutputs = resultingOutput.ToArray();
            return true;
        }

        /// <summary>
        /// Settles aProfile.PublishDir in place. A relative folder is resolved against the
        /// project's folder. A missing folder is created, or, if creation throws, replaced by
        /// advinst_publish beside the project's target path. An existing folder is emptied, or, if
        /// that fails, replaced by the first absent sibling with a numeric suffix.
        /// </summary>
        private void PreparePublishDir(FolderPublishProfile aProfile, string aProjectPath, string aProjectGuid)
        {
            string projDir = Path.GetDirectoryName(aProjectPath);

            // An empty PublishDir skips resolution; Directory.Exists then reports false and
            // CreateDirectory throws, so the fallback folder is used.
            if (string.IsNullOrEmpty(aProfile.PublishDir) == false)
            {
                Uri tmpUri = null;
                if (Uri.TryCreate(aProfile.PublishDir, UriKind.Absolute, out tmpUri) == false)
                {
                    tmpUri = new Uri(new Uri(projDir + Path.DirectorySeparatorChar), aProfile.PublishDir);
                    aProfile.PublishDir = tmpUri.LocalPath;
                }
            }

            if (Directory.Exists(aProfile.PublishDir) == false)
            {
                try
                {
                    Directory.CreateDirectory(aProfile.PublishDir);
                }
                catch
                {
                    // Execute adds the GUID to the map before calling here, so this branch finds
                    // an entry. Without one, PublishDir would keep the folder that could not be
                    // created.
                    if (mTargetPathsByProjGuid.ContainsKey(aProjectGuid))
                    {
                        string dotnetTargetPath = mTargetPathsByProjGuid[aProjectGuid];
                        aProfile.PublishDir = Path.Combine(Path.GetDirectoryName(dotnetTargetPath), kAdvinstPublishDir);
                    }
                }
            }
            else if (CleanPublishFolder(aProfile.PublishDir) == false)
            {
                // Example: if C:\out\pub cannot be cleaned and C:\out\pub_1 exists, the loop stops
                // at C:\out\pub_2, the first name that does not exist. That folder is not created
                // here.
                int suffix = 0;
                string initialPublishDir = aProfile.PublishDir;
                //try alternatives until an empty publish dir candidate is found
                while (Directory.Exists(aProfile.PublishDir))
                {
                    suffix++;
                    aProfile.PublishDir = initialPublishDir + "_" + suffix.ToString();
                }
            }
        }

        private void GeneratePublishProfileFile(string aProjectPath, string aConfig, string aPlatform, FolderPublishProfile aProfile, string aProfileFilePath)
        {
            // Each flag becomes "True" when the profile value equals true in any letter case, and
            // "False" otherwise, null included.
            string selfContained = (string.Compare(aProfile.SelfContained, true.ToString(), true) == 0).ToString();
            string publishSingleFile = (string.Compare(aProfile.PublishSingleFile, true.ToString(), true) == 0).ToString();
            string publishReadyToRun = (string.Compare(aProfile.PublishReadyToRun, true.ToString(), true) == 0).ToString();
            string publishTrimmed = (string.Compare(aProfile.PublishTrimmed, true.ToString(), true) == 0).ToString();

            Project project = MSBuildOutputsManager.GetProjectFromFile(aProjectPath);

            // The resolved framework is stored back into the profile object.
            if (string.IsNullOrEmpty(aProfile.TargetFramework))
            {
                // Get target framework moniker from csproj (in case it has not been chosen in design view)
                aProfile.TargetFramework = project.GetPropertyValue("TargetFramework");
            }
            // These pairs are what SerializeToProjectFile writes into the .pubxml. SelfContained
            // starts at True and is replaced below for projects that are not native AOT.
            Dictionary<string, string> dic = new Dictionary<string, string>
            {
                { "Configuration", aConfig },
                { "PublishDir", aProfile.PublishDir },
                { "TargetFramework", aProfile.TargetFramework },
                { "RuntimeIdentifier", aProfile.RuntimeIdentifier },
                { "SelfContained", "True" },
                { "PublishReadyToRun", publishReadyToRun },
            };

            bool isNativeAotBuild = string.Equals(project.GetPropertyValue(kPublishAotProp), "true", StringComparison.InvariantCultureIgnoreCase);
            if (isNativeAotBuild == false)
            {
                dic.Add("Platform", aPlatform);
                dic.Add("PublishSingleFile", publishSingleFile);
                dic.Add("PublishTrimmed", publishTrimmed);
                dic["SelfContained"] = selfContained;
            }
            
            mProfileSerializer.SerializeToProjectFile(dic, aProfileFilePath);
        }

        /// <summary>
        /// Empties the folder but keeps it: files are deleted first, then each subfolder with its
        /// contents. The first exception stops the work, leaves whatever was not yet deleted, logs
        /// a warning and returns false, so PreparePublishDir picks a new folder.
        /// </summary>
        private bool CleanPublishFolder(string aPublishFolder)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(aPublishFolder);
                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in di.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to clean publish folder: " + aPublishFolder + ". Reason: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Every file this task reports, detection results included, passes through here and is
        /// labelled PublishOutput.
        /// </summary>
        private ITaskItem CreateOutput(string aProjectFilePath, string aFilePath)
        {
            TaskItem outputItem = new TaskItem(aFilePath);
            outputItem.SetMetadata("OutputGroup", "PublishOutput");
            outputItem.SetMetadata("ProjectFile", aProjectFilePath);
            return outputItem;
        }

        /// <summary>
        /// Finds the .pubxml named in the first OutputsToImport group that starts with
        /// PublishOutput. Example: "TargetPath;PublishOutput#FolderProfile" searches the project
        /// folder tree for FolderProfile.pubxml. Returns null when no such group exists or it has
        /// no '#' part, and throws FileNotFoundException when the named file is not found.
        /// </summary>
        private string GetPublishFile(string aProjectPath, string aOutputGroups)
        {
            string publishProfileOutput = aOutputGroups.Split(';').FirstOrDefault(g => g.StartsWith("PublishOutput"));
            if (publishProfileOutput == null)
                return null;

            //PublishOutput#profileName
            string[] publishProfileSource = publishProfileOutput.Split('#');
            if (publishProfileSource.Length < 2)
                return null;

            string profileFileName = publishProfileSource[1] + ".pubxml";
            string profileFilePath = FindFileInDir(Path.GetDirectoryName(aProjectPath), profileFileName);
            if (profileFilePath == null)
            {
                throw new FileNotFoundException(profileFileName);
            }

            return profileFilePath;
        }

        /// <summary>
        /// Searches depth-first: a folder's files are checked before its subfolders and names are
        /// compared ignoring case. Returns the first match found, or null.
        /// </summary>
        private string FindFileInDir(string aDirectory, string aFilename)
        {
            foreach (var f in Directory.GetFiles(aDirectory))
            {
                if (string.Equals(Path.GetFileName(f), aFilename, StringComparison.InvariantCultureIgnoreCase))
                {
                    return f;
                }
            }

            foreach (var dir in Directory.GetDirectories(aDirectory))
            {
                string subDirResult = FindFileInDir(dir, aFilename);
                if (subDirResult != null)
                {
                    return subDirResult;
                }
            }

            return null;
        }
    }
}
