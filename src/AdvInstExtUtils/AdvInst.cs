using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.Diagnostics;
using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstExtUtils
{
  public class AdvInst : Task
  {
    /// <summary>
    /// Only the major part is compared, so any advinst.exe with file major version 16 or higher
    /// gets -createshortcut.
    /// </summary>
    public readonly Version kVersionCreateShortcutSupport = new Version("16.0");

    #region MSBUILD Task Arguments
    public string BuildInVS { get; set; }

    [Required]
    public string Project { get; set; } // Project file path where targets are included

    public string Configuration { get;  set; } // "Debug" | "Release" ...

    public ITaskItem[] OutputGroups
    {
      get;
      set;
    }


    [DefaultValue(false)]
    public bool Rebuild { get; set; } // Forces AIC REBUILD cmd when set to true

    public string OutputDir { get; set; } // for setting SetOutputLocation cmd

    public string PackageName { get; set; } // for setting SetPackageName cmd

    public string AdvinstRoot { get; set; } // Custom AI install path to be used
    #endregion

    /// <summary>
    /// Fails without calling the installer tool if the project file or any non-TargetPath output
    /// file is missing; any exception is logged against Project and returns false.
    /// </summary>
    public override bool Execute()
    {
      try
      {
        string aAipFilePath = Path.GetFullPath(Project);

        var loggingMsgAIConfig = string.Format("Building \"{0}\": Configuration=\"{1}\"", aAipFilePath, Configuration);
        // Add Output path to the msg
        loggingMsgAIConfig += !string.IsNullOrEmpty(OutputDir) ?
            string.Format("OutpuDirectory=\"{0}\"", OutputDir) : string.Empty;

        this.LogMessage(loggingMsgAIConfig);

        if (!File.Exists(aAipFilePath))
        {
          this.LogError(string.Format("\"{0}\" does not exist.", aAipFilePath));
          return false;
        }
        if (OutputGroups == null)
        {
          // A missing OutputGroups is treated as empty, so only the build commands get generated.
          OutputGroups = new ITaskItem[] { };
        }

        // ToDictionary throws on a duplicate ProjectGuid, so each project must supply at most one
        // TargetPath item.
        mProjectTargetPaths = OutputGroups.Where(g => g.GetMetadata(AdvInstConsts.OutputGroupMetadata) == AdvInstConsts.OutputGrpTargetPath).ToDictionary(g => g.GetMetadata(AdvInstConsts.ProjectGuidMetadata), g => g.ItemSpec); //the aip has a resource called PRIMARYOUTPUT that contains TargetPath

        MSBuildOutputsManager outputGroupsManager = new MSBuildOutputsManager();
        IEnumerable<VsProjInfo> projectsOutputs = outputGroupsManager.GetProjectsOutputs(OutputGroups);

        bool aProjectMissing = false;
        foreach (VsProjInfo project in projectsOutputs)
        {
          foreach (var group in project.Groups)
          {
            // TargetPath items are skipped here; they are only used to pick the primary output
            // from a publish group.
            if (group.Key == AdvInstConsts.OutputGrpTargetPath)
              continue;

            IEnumerable<string> outputFiles = group.Value;
            foreach (var file in outputFiles)
            {
              if (!File.Exists(file))
              {
                LogError(string.Format("\"{0}\" does not exist.", file));
                // Keeps checking so every missing file is logged, not just the first one.
                aProjectMissing = true;
              }
              else
              {
                LogMessage(string.Format("Adding file \"{0}\".", file));
              }
            }
          }
        }

        if (aProjectMissing)
          return false;

        var aicResult = UpdateAndBuild(projectsOutputs, aAipFilePath, Configuration, OutputDir, PackageName, Rebuild);
        LogMessage(aicResult);

        LogMessage("Build Succeeded.");
        return true;
      }
      catch (Exception ex)
      {
        Log.LogErrorFromException(ex, true, true, Project);
        return false;
      }
    }


    /// <summary>
    /// Calls Advinst /execute with a generated aic to update VS OutputGroups and build the advinst project
    /// </summary>
    /// <param name="projectsOutputs">VS Projects outputs</param>
    /// <param name="aAipFilePath">the aip file</param>
    /// <param name="configuration">the release/build named configuration</param>
    /// <param name="aOutputDir">optional target build path</param>
    /// <param name="aPackageName">optional custom package name</param>
    /// <param name="aRebuild">force rebuild even if the binaries did not changed in between 2 runs</param>
    /// <returns></returns>
    private String UpdateAndBuild(IEnumerable<VsProjInfo> projectsOutputs, string aAipFilePath, String configuration, String aOutputDir, String aPackageName, bool aRebuild)
    {
      List<string> aCmdLines = new List<string>();

      bool vShortcutCreationSupported = false;
      string exePath = String.IsNullOrEmpty(this.AdvinstRoot) ?
                       AIPathFromRegistry.GetExePathBasedOnAip(aAipFilePath)
                       : Path.Combine(this.AdvinstRoot, AdvInstConsts.AiFixedSubPath, AdvInstConsts.AIAppExe);
      this.LogMessage("Advinst exe path: " + exePath);

      FileVersionInfo aAiVersion = FileVersionInfo.GetVersionInfo(exePath);
      if (aAiVersion.FileMajorPart >= kVersionCreateShortcutSupport.Major)
        vShortcutCreationSupported = true;

      // update aip
      foreach (VsProjInfo project in projectsOutputs)
      {
        foreach (var group in project.Groups)
        {
          if (group.Key == AdvInstConsts.OutputGrpTargetPath) //"PrimaryOutput"
            continue;

          // This comes before the PublishOutput update, so the old PrimaryOutput group is removed
          // and the publish file sent as PrimaryOutput below is kept.
          if (group.Key == AdvInstConsts.OutputGrpPublish)
          {
            var removeOutputGroup = string.Format(AdvInstConsts.AdvinstRemoveVsOutputGroupCmd, project.Id, AdvInstConsts.OutputGrpPrimary);
            aCmdLines.Add(removeOutputGroup);
          }
          // For a published project, the publish file whose name without extension matches the
          // TargetPath name (case-insensitive) is sent as PrimaryOutput first. For example,
          // bin\App.exe matches publish\App.dll.
          if (group.Key == AdvInstConsts.OutputGrpPublish && mProjectTargetPaths.ContainsKey(project.Id)) //when publish profiles are enabled we need to use the vs PrimaryOutput not the PublishedOutput
          {
            string targetFilename = Path.GetFileNameWithoutExtension(mProjectTargetPaths[project.Id]);
            string primaryOutput = group.Value.FirstOrDefault(file => string.Equals(Path.GetFileNameWithoutExtension(file), targetFilename, StringComparison.InvariantCultureIgnoreCase));
            if (primaryOutput != null)
            {
              var serializedOutputFile = SerializeOutputFiles(new List<string> { primaryOutput });
              var updateStatement = string.Format(AdvInstConsts.AdvinstUpdateVsOutputGroupCmd,
                  project.Id, project.Name, AdvInstConsts.OutputGrpPrimary, serializedOutputFile);
              aCmdLines.Add(updateStatement);
            }
          }


          var serializedOutput = SerializeOutputFiles(group.Value);
          var updateVSGroupStatement = string.Format(AdvInstConsts.AdvinstUpdateVsOutputGroupCmd,
              project.Id, project.Name, group.Key, serializedOutput);

          // hint the projection that this project needs new shortcut (the shortcut will not be created during reprojection)
          if (project.CreateShortcut && vShortcutCreationSupported)
            updateVSGroupStatement += " -createshortcut";

          aCmdLines.Add(updateVSGroupStatement);
        }
      }

      // change build output dir
      if (!string.IsNullOrEmpty(aOutputDir))
      {
        // "All" becomes an empty build name, which applies the setting to every build instead of a
        // single named one.
        string cfgToSetOutputDir = configuration == AdvInstConsts.DefaultCfgName ? string.Empty : configuration;

        string setOutputLocStatement = string.Format(AdvInstConsts.AdvinstSetOutputCmd,
            cfgToSetOutputDir, aOutputDir);
        aCmdLines.Add(setOutputLocStatement);
      }

      // set package name
      if (!string.IsNullOrEmpty(aPackageName))
      {
        string cfgToSetPackageName = configuration == AdvInstConsts.DefaultCfgName ? string.Empty : configuration;

        string setPackageName = string.Format(AdvInstConsts.AdvinstSetPackageNameCmd,
            aPackageName, cfgToSetPackageName);
        aCmdLines.Add(setPackageName);
      }


      // build the project
      string buildCmd = aRebuild ? AdvInstConsts.AdvinstRebuildCmd : AdvInstConsts.AdvinstBuildCmd;
      // With no configuration or "All", no -buildslist is passed and every build in the project is
      // built.
      if (!string.IsNullOrEmpty(configuration) && configuration != AdvInstConsts.DefaultCfgName)
      {
        buildCmd += " ";
        buildCmd += string.Format("-buildslist \"{0}\"", configuration);
      }
      buildCmd += AdvInstConsts.AdvinstCmdLineVsDebug; // to be sure the binaries are always up-to-date
      aCmdLines.Add(buildCmd);


      // execute the AIC
      return ExecuteAic(aAipFilePath, aCmdLines);
    }

    /// <summary>
    /// Paths are joined with '|', for example "a.dll|b.pdb"; a path containing '|' would be split
    /// apart.
    /// </summary>
    private string SerializeOutputFiles(IEnumerable<String> aFiles)
    {
      return String.Join(AdvInstConsts.OutputGroupPathSep, aFiles);
    }

    /// <summary>
    /// Execute AIC command
    /// </summary>
    /// <param name="aAipFilePath"></param>
    /// <param name="aCommands"></param>
    private string ExecuteAic(string aAipFilePath, List<string> aCommands)
    {
      string aAicFile = CreateAicFile(aCommands);

      string aAiExeArgs = string.Format("/execute \"{0}\" \"{1}\"", aAipFilePath, aAicFile);
      // The root path follows the same rule as exePath: AdvinstRoot if set, otherwise the lookup
      // based on the project file.
      string aAiRootPath = String.IsNullOrEmpty(this.AdvinstRoot) ?
                           AIPathFromRegistry.GetRootPathBasedOnAip(aAipFilePath) : this.AdvinstRoot;

      AICommands.AICmndBase xCmd = new AICommands.AICmndBase(aAiExeArgs,
                                                                                            aAiRootPath,
                                                                                            AICommands.AICmndBase.ApplicationType.Com);
      string xOutput;
      int xRetCode;
      try
      {
        xRetCode = xCmd.Execute(out xOutput);
      }
      finally
      {
        File.Delete(aAicFile);
      }
      if (xRetCode == 0)
      {
        return xOutput;
      }

      throw new AiCommandLineException(xCmd.AiComPath, xRetCode, xOutput, aCommands, aAipFilePath);
    }

    private string CreateAicFile(List<string> aCommands)
    {
      // Each call creates a new temp file, which ExecuteAic deletes once the tool has run.
      string aAicFilePath = Path.GetTempFileName();
      using (StreamWriter aWriter = new StreamWriter(aAicFilePath, false, Encoding.Unicode))
      {
        // The ";aic" header line comes first and the file is written as UTF-16.
        aWriter.WriteLine(AdvInstConsts.AicHeader);
        foreach (var xCommand in aCommands)
        {
          aWriter.WriteLine(xCommand);
        }
        aWriter.Flush();
      }

      return aAicFilePath;
    }

    private void LogMessage(string aMessage)
    {
      this.Log.LogMessage(MessageImportance.High, AdvInstConsts.AdvinstLogHeader + aMessage);
    }

    private void LogError(string aMessage)
    {
      this.Log.LogError(AdvInstConsts.AdvinstLogHeader + aMessage);
    }

    public const string kMsftNetProduct = @"Microsoft® .NET Framework";

    private Dictionary<string, string> mProjectTargetPaths;

  }
}
