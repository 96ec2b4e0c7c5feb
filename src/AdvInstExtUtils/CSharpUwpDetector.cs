/*
 * Finds C# Universal Windows class-library projects among the references and turns their built
 * files into output-group items. Execute matches each reference to its TargetPaths entry by
 * Project metadata, loads the project and checks its type GUIDs. A Release build is read from the
 * ilc folder beside the target. Other configurations are first copied by the Collect helpers into
 * a freshly recreated advinst folder. Each file under the chosen folder that IgnoreFile keeps
 * lands in one of four groups. TargetPaths is then replaced by entries for the detected projects
 * only.
 */
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Build.Utilities;
using System.IO;
using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstExtUtils
{
  public class CSharpUwpDetector : Microsoft.Build.Utilities.Task
  {
    /// <summary>
    /// The evaluated value must contain both the C# and the Universal Windows class library GUIDs
    /// below for a project to be processed.
    /// </summary>
    private const string kProjectTypeProperty = @"ProjectTypeGuids";
    /// <summary>
    /// Compared with the lowercased extension, so every entry must stay lowercase.
    /// </summary>
    private readonly static string[] kIgnoredFileExtensions = { ".pri", ".manifest", ".appxrecipe", ".xbf", ".cs", ".msix" };
    /// <summary>
    /// Compared with the lowercased file name, so every entry must stay lowercase.
    /// </summary>
    private readonly static string[] kIgnoredFiles = { "[content_types].xml", "appxmanifest.xml", "dotnetnative.debugger-services-def.json" };
    /// <summary>
    /// Checked only when the reference's Configuration is Release.
    /// </summary>
    private readonly static string[] kReleaseIgnoredFiles = { "microsoft.toolkit.uwp.ui.controls.xr.xml" };
    /// <summary>
    /// These two extension lists select the SymbolsOutput and References groups in Execute.
    /// </summary>
    private readonly static string[] kSymbolFiles = { ".pdb" };
    private readonly static string[] kReferenceFiles = { ".dll", ".winmd" };
    private const string kUniversalWindowsClassLibraryProjType = @"{A5A43C5B-DE2A-4C0C-9213-0A381AF9435A}";
    private const string kCSharpProjType = @"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
    private const string kIlcFolder = @"ilc";
    private const string kAdvinstFolder = @"advinst";
    private const string kEntryPointFolder = @"entrypoint";
    private const string kWinMetadataFolder = @"WinMetadata";
    /// <summary>
    /// Both SDK paths are combined with the Program Files (x86) folder.
    /// </summary>
    private const string kSdkFolderPath = @"Windows Kits\10\UnionMetadata";
    private const string kLatestWindowsMetadataFile = @"Windows Kits\10\UnionMetadata\Facade\Windows.WinMD";
    private const string kWinMetadataSubFolder = "Facade";
    private const string kWindowsMetadataFileName = "windows.winmd";
    private const string kCoreFolder = @"Core";
    /// <summary>
    /// Its built items give each content file's FullPath and its TargetPath relative to the package
    /// root.
    /// </summary>
    private const string kContentFilesTarget = @"ContentFilesProjectOutputGroup";

    [Required]
    public ITaskItem[] ProjectsReferences { get; set; }

    /// <summary>
    /// Read as input to locate each project's target file, then overwritten at the end of Execute
    /// with entries for detected projects only.
    /// </summary>
    [Required]
    [Output]
    public ITaskItem[] TargetPaths { get; set; }

    [Output]
    public ITaskItem[] Outputs { get; set; }

    [Output]
    public ITaskItem[] DetectedProjectsReferences { get; set; }

    public override bool Execute()
    {
      List<ITaskItem> outputs = new List<ITaskItem>();
      List<ITaskItem> detectedProjectsReferences = new List<ITaskItem>();
      List<ITaskItem> targetPaths = new List<ITaskItem>();

      foreach (var prjRefItem in ProjectsReferences)
      {
        // References whose project file or matched target file is missing are skipped without any
        // log entry.
        if (File.Exists(prjRefItem.ItemSpec))
        {
          // When several entries share the same Project value, only the first is used.
          var targetPath = TargetPaths.FirstOrDefault(tp => tp.GetMetadata(@"Project") == prjRefItem.GetMetadata(@"Project"));

          if (targetPath != null && File.Exists(targetPath.ItemSpec))
          {
            Project project = MSBuildOutputsManager.GetProjectFromFile(prjRefItem.ItemSpec);

            if (project != null)
            {
              ProjectProperty projectTypes = project.GetProperty(kProjectTypeProperty);

              if (projectTypes != null && projectTypes.EvaluatedValue.Contains(kCSharpProjType)
                && projectTypes.EvaluatedValue.Contains(kUniversalWindowsClassLibraryProjType))
              {
                // Case-insensitive, so Release or RELEASE selects the ilc path; any other value,
                // including empty, takes the advinst path.
                bool isRelease = String.Compare(prjRefItem.GetMetadata("Configuration"), "Release",true) == 0;
                var originalTargetPath = targetPath.ItemSpec;
                var detectionTargetDir = String.Empty;

                if (isRelease)
                {
                  detectionTargetDir = Path.Combine(Path.GetDirectoryName(originalTargetPath), kIlcFolder);
                  var ilcExePath = Path.Combine(detectionTargetDir, Path.GetFileName(originalTargetPath));

                  // Without the ilc output the project is left out of Outputs,
                  // DetectedProjectsReferences and the returned TargetPaths alike.
                  if (Directory.Exists(detectionTargetDir) && File.Exists(ilcExePath))
                  {
                    // This changes the input item itself; the new ItemSpec is what the TargetPath
                    // entry below receives.
                    targetPath.ItemSpec = ilcExePath;
                  }
                  else
                  {
                    // skip project if the IlcCompile target was not runned
                    continue;
                  }
                }
                else
                {
                  detectionTargetDir = Path.Combine(Path.GetDirectoryName(originalTargetPath), kAdvinstFolder);

                  if (Directory.Exists(detectionTargetDir))
                  {
                    // The later File.Copy calls do not overwrite, so files left from a previous
                    // run would make them throw.
                    Directory.Delete(detectionTargetDir, recursive: true); //clean prev build
                  }

                  Directory.CreateDirectory(detectionTargetDir);

                  // Runs first because the later helpers skip files named like the target, and a
                  // null result skips the project, leaving only the emptied folder.
                  string newTargetPath = CollectTargetPath(originalTargetPath, detectionTargetDir);

                  if (newTargetPath == null)
                  {
                    //skip project in case we cannot find the EntryPoint folder (in RELEASE) or there was an error while building the EntryPoint executable
                    continue;
                  }

                  targetPath.ItemSpec = newTargetPath;

                  // copy build related output files
                  CollectDebugBuildFiles(originalTargetPath, detectionTargetDir);

                  // copy content files
                  CollectContentFiles(project.FullPath, detectionTargetDir);

                  // collect dependencies windows.winmd based on SDK version or latest (if the universalwindowsplatform notation is missing)
                  CollectSdkMetadata(project, detectionTargetDir);
                }

                // Enumerated recursively, so files in entrypoint, WinMetadata and other subfolders
                // are included.
                var outputFiles = Directory.EnumerateFiles(detectionTargetDir, "*.*", SearchOption.AllDirectories);

                string projectFileName = Path.GetFileNameWithoutExtension(originalTargetPath);

                foreach (var outputFile in outputFiles)
                {
                  if (IgnoreFile(outputFile, isRelease))
                    continue;

                  string extension = Path.GetExtension(outputFile).ToLowerInvariant();
                  string targetGroup = String.Empty;

                  // Checks run in order; e.g. for target C:\b\App.dll, the file
                  // C:\b\advinst\App.pdb is SymbolsOutput. C:\b\advinst\App.dll is PrimaryOutput
                  // because the name test precedes the .dll test. WinMetadata\windows.winmd is
                  // References, and Assets\logo.png is ContentOutput.
                  if (kSymbolFiles.Contains(extension))
                  {
                    targetGroup = "SymbolsOutput";
                  }
                  else if (Path.GetDirectoryName(outputFile) == detectionTargetDir
                    && projectFileName == Path.GetFileNameWithoutExtension(outputFile))
                  {
                    targetGroup = "PrimaryOutput";
                  }
                  else if (kReferenceFiles.Contains(extension))
                  {
                    targetGroup = "References";
                  }
                  else
                  {
                    targetGroup = "ContentOutput";
                  }

                  outputs.Add(
                      new TaskItem(outputFile, new Dictionary<String, String>
                      {
                              { "OutputGroup", targetGroup },
                              { "ProjectGuid", prjRefItem.GetMetadata("Project") },
                              { "ProjectFile", project.FullPath },
                              { "ProjectName", prjRefItem.GetMetadata("Name") },
                              { "CopyLocal", "true" }
                      })
                  );
                }

                // The original reference item is passed through unchanged.
                detectedProjectsReferences.Add(prjRefItem);
                targetPaths.Add(
                    new TaskItem(targetPath.ItemSpec, new Dictionary<String, String>
                    {
                      { "OutputGroup", "TargetPath" },
                      { "ProjectGuid", prjRefItem.GetMetadata("Project") },
                      { "ProjectFile", project.FullPath},
                      { "ProjectName", prjRefItem.GetMetadata("Name") }
                    })
                );
              }
            }
          }
        }
      }

      Outputs = outputs.ToArray();
      DetectedProjectsReferences = detectedProjectsReferences.ToArray();
      TargetPaths = targetPaths.ToArray();

      return true;
    }

    /// <summary>
    /// With no SDKReference items the latest Facade Windows.WinMD is copied. Otherwise only items
    /// starting with WindowsDesktop that carry a parsable version contribute. When several qualify,
    /// later copies hit the existing windows.winmd, that error is swallowed, and the first file
    /// stays.
    /// </summary>
    private void CollectSdkMetadata(Project aProject, string aDetectionTargetDir)
    {
      const string kSDKReference = @"SDKReference";

      var itemsGroup = aProject.GetItems(kSDKReference);
      if (itemsGroup.Count == 0)
      {
        // in case the project doesn't contain SDKReferences metadata
        // just copy the latest available windows.winmd
        var winWinmd = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                kLatestWindowsMetadataFile);

        CopyWindowsMetadata(aDetectionTargetDir, winWinmd);
      }

      foreach (var item in itemsGroup)
      {
        var evaluatedInclude = item.EvaluatedInclude;

        if (evaluatedInclude.StartsWith("WindowsDesktop"))
        {
          var itemSplitted = evaluatedInclude.Split(',').Select(t => t.Trim());

          if (itemSplitted.Count() >= 2)
          {
            // extract the SDK version metadata
            Version version = new Version();
            // The second comma field is split on '=', and its value must parse as a Version or the
            // item is ignored; the raw text, not the parsed value, is passed on as a folder name.
            var verText = itemSplitted.ElementAt(1).Split('=');
            if (verText.Length >= 2 && Version.TryParse(verText[1], out version))
            {
              AddWindowsMetadata(aDetectionTargetDir, verText[1]); // SDK like WindowsDesktop, Version=10.0.17134.0
            }
          }
        }
      }
    }

    private void AddWindowsMetadata(string aDetectionTargetDir, string aSdkVersion)
    {
      var programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
      // E.g. version 10.0.17134.0 gives Program Files (x86)\Windows
      // Kits\10\UnionMetadata\10.0.17134.0\Facade\windows.winmd.
      var winWinmd = Path.Combine(programFilesFolder, kSdkFolderPath, aSdkVersion, kWinMetadataSubFolder, kWindowsMetadataFileName);

      CopyWindowsMetadata(aDetectionTargetDir, winWinmd);
    }

    /// <summary>
    /// A missing source file is skipped. A failed copy, including an existing destination, is
    /// swallowed, so the detection folder may end up without WinMetadata.
    /// </summary>
    private void CopyWindowsMetadata(string aDetectionTargetDir, string aWindowsWinmdFile)
    {
      try
      {
        var winMetaFolder = Path.Combine(aDetectionTargetDir, kWinMetadataFolder);

        if (File.Exists(aWindowsWinmdFile))
        {
          if (!Directory.Exists(winMetaFolder))
            Directory.CreateDirectory(winMetaFolder);

          File.Copy(aWindowsWinmdFile, Path.Combine(winMetaFolder, kWindowsMetadataFileName));
        }
      }
      catch { } // do not stop the compilation to whatever error appears
    }

    /// <summary>
    /// If a same-named file exists in the Core subfolder, it becomes the new target and the
    /// original target is copied into entrypoint. Otherwise the original target itself is copied.
    /// Returns the copied path, or logs a warning and returns null on any failure.
    /// </summary>
    private string CollectTargetPath(string aTargetPath, string aDetectionTargetDir)
    {
      try
      {
        string targetFileName = Path.GetFileName(aTargetPath);
        string targetCompilePath = Path.Combine(Path.GetDirectoryName(aTargetPath), kCoreFolder, targetFileName);
        if (!File.Exists(targetCompilePath))
        {
          //for C# Uwp RELEASE targetpath is the winmd reference
          targetCompilePath = aTargetPath;
        }
        else
        {
          //copy the winmd only for C# Uwp RELEASE
          var entryPointRefFolder = Path.Combine(aDetectionTargetDir, kEntryPointFolder);
          if (!Directory.Exists(entryPointRefFolder))
            Directory.CreateDirectory(entryPointRefFolder);
          File.Copy(aTargetPath, Path.Combine(entryPointRefFolder, targetFileName));
        }

        string newTargetPath = Path.Combine(aDetectionTargetDir, targetFileName);
        File.Copy(targetCompilePath, newTargetPath);

        return newTargetPath;
      }
      catch (Exception exc)
      {
        Log.LogWarning(@"Unable to collect target path. Reason: " + exc.Message);
        return null;
      }
    }

    private void CollectDebugBuildFiles(string aTargetPath, string detectionTargetDir)
    {
      try
      {
        string buildOutputDir = Path.GetDirectoryName(aTargetPath);
        string targetFileName = Path.GetFileName(aTargetPath);
        // The file list is fixed before copying, so files copied during the loop are never
        // revisited.
        List<string> buildFiles = Directory.EnumerateFiles(buildOutputDir, "*.*", SearchOption.AllDirectories).ToList();
        Uri aTargetProjectUri = new Uri(aTargetPath);

        foreach (var buildFile in buildFiles)
        {
          // Every file named like the target, in any subfolder and in any case, is skipped, which
          // also leaves out the copies CollectTargetPath made.
          if (String.Compare(Path.GetFileName(buildFile), targetFileName, true) != 0)
          {

            // The URI of the target file serves as base, so paths come out relative to its folder;
            // e.g. C:\b\App.dll and C:\b\Assets\x.png give Assets/x.png, turned into Assets\x.png.
            string buildFileRelativePath = aTargetProjectUri.MakeRelativeUri(new Uri(buildFile)).ToString().Replace('/', Path.DirectorySeparatorChar);

            string newDestination = Path.Combine(detectionTargetDir, buildFileRelativePath);
            string newDestFolder = Path.GetDirectoryName(newDestination);

            if (!Directory.Exists(newDestFolder))
              Directory.CreateDirectory(newDestFolder);

            // No overwrite; the first failing copy ends the whole loop with one warning, and later
            // files are not copied.
            File.Copy(buildFile, newDestination);
          }
        }
      }
      catch (Exception exc)
      {
        Log.LogWarning(@"Unable to collect build files. Reason: " + exc.Message);
      }
    }

    /// <summary>
    /// Builds the content-files target in a separate BuildManager with no global properties, so
    /// values such as Configuration take the project's own defaults. Each existing item is copied
    /// under the destination at its TargetPath metadata. Any failure logs one warning and stops the
    /// remaining copies.
    /// </summary>
    private void CollectContentFiles(string aProjectPath, string aDestinationDir)
    {
      try
      {
        // build request for content files
        BuildRequestData contentFilesRequest = new BuildRequestData(aProjectPath, new Dictionary<string, string>(), null, new string[] { kContentFilesTarget }, null);
        using BuildManager contentFilesBuild = new BuildManager();
        BuildResult outputs = contentFilesBuild.Build(new BuildParameters(), contentFilesRequest);

        if (outputs.ResultsByTarget.ContainsKey(kContentFilesTarget))
        {
          foreach (ITaskItem item in outputs.ResultsByTarget[kContentFilesTarget].Items)
          {
            string sourcePath = item.GetMetadata("FullPath");
            if (File.Exists(sourcePath))
            {
              string destinationPath = Path.Combine(aDestinationDir, item.GetMetadata("TargetPath"));
              string destinationFolder = Path.GetDirectoryName(destinationPath);

              if (!Directory.Exists(destinationFolder))
                Directory.CreateDirectory(destinationFolder);

              // Unlike the other copies this overwrites, so a content file already copied from the
              // build output is replaced.
              File.Copy(sourcePath, destinationPath, true);
            }
          }
        }
      }
      catch (Exception exc)
      {
        Log.LogWarning(@"Unable to collect content files. Reason: " + exc.Message);
      }
    }

    /// <summary>
    /// The input is lowercased before matching, so App.PRI or AppxManifest.xml is ignored; the
    /// Release-only names apply just when aIsRelease is true.
    /// </summary>
    private bool IgnoreFile(string aFilePath, bool aIsRelease)
    {
      if (kIgnoredFileExtensions.Contains(Path.GetExtension(aFilePath).ToLowerInvariant()))
        return true;

      if (kIgnoredFiles.Contains(Path.GetFileName(aFilePath).ToLowerInvariant()))
        return true;

      if (aIsRelease && kReleaseIgnoredFiles.Contains(Path.GetFileName(aFilePath).ToLowerInvariant()))
        return true;

      return false;
    }
  }
}
