/*
 * Collects the built files of each referenced project for the MSBuild caller. Each
 * ProjectsReferences item is made absolute against ProjectDir. MSBuildUtils then supplies the
 * outputs of the dependencies target. When NugetPackagesResolver returns packages, they replace
 * the package-tagged outputs, minus .pdb files. Every resulting item is tagged with ProjectFile
 * and gathered into References. A reference that throws is logged as an error and skipped, and
 * Execute still returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using Microsoft.Build.Execution;

namespace Selbedex.AdvInstExtUtils
{
  public class AdvInstRefsDetect : Task
  {
    /// <summary>
    /// List of ItemSpec = Path of the vs project reference and Metadata = ContentPath, Assembly2Path
    /// </summary>
    [Required]
    public ITaskItem[] ProjectsReferences { get; set; }

    [Required]
    public string SolutionConfigContents { get; set; }

    [Required]
    public string ProjectDir { get; set; }

    [Required]
    public bool AddSymbols { get; set; }

    [Output]
    public ITaskItem[] References { get; set; }


    public static readonly string kDepsTarget = "BuiltProjectOutputGroupDependencies";
    public static readonly string kSymbolsTarget =  "DebugSymbolsProjectOutputGroup";

    public static readonly string kDepSourceMeta = "ReferenceSourceTarget";
    public static readonly string kDepSourceProject = "ProjectReference";

    public override bool Execute()
    {
      List<ITaskItem> aReferencesResolved = new List<ITaskItem>();

      foreach (var aPrjItem in ProjectsReferences)
      {
        try
        {
          string aPath = aPrjItem.ItemSpec;

          Uri aPrjFileUri;
          // A relative ItemSpec fails the absolute parse and is resolved against ProjectDir, which
          // needs a trailing separator or its last folder is dropped; e.g. ..\Lib\Lib.csproj with
          // C:\Sln\App\ gives C:\Sln\Lib\Lib.csproj.
          if (!Uri.TryCreate(aPrjItem.ItemSpec, UriKind.Absolute, out aPrjFileUri))
          {
            aPrjFileUri = new Uri(new Uri(ProjectDir), aPath);
            aPath = aPrjFileUri.LocalPath;
          }

          ITaskItem[] aNuget = NugetPackagesResolver.GetNugetPackagesResolved(aPath);
          List<ITaskItem> aPrjOutThisRef = MSBuildUtils.GetProjectTargetOutputs(aPath, kDepsTarget);

          if (aNuget.Any())
          {
            // Any output carrying a non-empty NuGetPackageId is removed, and the resolver's items
            // are added in its place.
            aPrjOutThisRef.RemoveAll(ti => ti.GetMetadata("NuGetPackageId") != string.Empty);
            aPrjOutThisRef.AddRange(aNuget.Where(nuget => Path.GetExtension(nuget.ItemSpec).ToLower() != ".pdb"));
          }

          foreach (ITaskItem assembly in aPrjOutThisRef)
          {
            // ProjectFile gets the ItemSpec as written, not the resolved aPath, and each item is
            // copied into a new TaskItem.
            assembly.SetMetadata("ProjectFile", aPrjItem.ItemSpec);
            aReferencesResolved.Add(new TaskItem(assembly));
          }
        }
        catch (Exception e)
        {
          Log.LogErrorFromException(e);
        }
      }

      this.References = aReferencesResolved.ToArray();

      return true;
    }
  } //class AdvInstRefsDetect
}// namespace
