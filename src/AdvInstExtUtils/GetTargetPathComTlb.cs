/*
 * Reports a COM type library output for each target path whose project reference asks for
 * ComTypeLibraryOutput and whose project registers for COM interop. Each target path is matched to
 * a ProjectReferences item. Its source project is then evaluated with the item's Configuration and
 * Platform as global properties. When RegisterForComInterop evaluates to true, a .tlb path beside
 * the target is added, tagged with OutputGroup and ProjectFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    public class GetTargetPathComTlb : Task
    {
        private static readonly string kRegisterComPropertyName = "RegisterForComInterop";

        [Required]
        public ITaskItem[] TargetPathItems { get; set; }

        [Required]
        public ITaskItem[] ProjectReferences { get; set; }

        [Output]
        public ITaskItem[] TlbOutputs { get; set; }

        public override bool Execute()
        {
            List<ITaskItem> lTlbOutputs = new List<ITaskItem>();

            foreach (var targetPath in TargetPathItems)
            {
                string projectSource = targetPath.GetMetadata("MSBuildSourceProjectFile");
                string relativeProjectSource = targetPath.GetMetadata("OriginalItemSpec");
                // A reference matches by the full source project path or by the original item
                // spec, compared exactly, and the first match is used.
                ITaskItem projectReference = ProjectReferences
                    .FirstOrDefault(pr => pr.ItemSpec == projectSource || pr.ItemSpec == relativeProjectSource);

                string outputGroup = projectReference?.GetMetadata("OutputsToImport");
                // The null reference is tested first, so Contains is never called on a null
                // outputGroup. The group check itself is a substring test on OutputsToImport.
                if (projectReference == null || outputGroup.Contains("ComTypeLibraryOutput") == false)
                {
                    continue;
                }

                Dictionary<string, string> globalProperties = new Dictionary<string, string>
                {
                    {"Configuration", targetPath.GetMetadata("Configuration") },
                    { "Platform", targetPath.GetMetadata("Platform")}
                };

                // project.GetProperty seems to only return project file defined properties (no profile)
                // for idempotency we'll use ProjectCollection which allows setting Platform/Configuration global properties
                using ProjectCollection prjCollection = new ProjectCollection(globalProperties);
                // The collection is disposed at the end of each loop pass, so every target path
                // evaluates its project anew.
                Project dotNetProj = prjCollection.LoadProject(projectSource);
                
                //We're looking for this property in the dotnet project: <RegisterForComInterop>true</RegisterForComInterop>
                ICollection<ProjectProperty> projProperties = dotNetProj.Properties;
                ProjectProperty prop = projProperties.FirstOrDefault(p => p.Name == kRegisterComPropertyName);
                // A missing property counts as not true, and the comparison ignores case.
                string propVal = prop == null ? string.Empty : prop.EvaluatedValue;
                if(string.Equals(propVal, "true", StringComparison.InvariantCultureIgnoreCase))
                {
                    string targetName = Path.GetFileNameWithoutExtension(targetPath.ItemSpec);
                    string filename = targetName + ".tlb";
                    // Example: bin\Release\Lib.dll gives bin\Release\Lib.tlb. The path is reported
                    // whether or not that file exists.
                    string tlbOutput = Path.Combine(Path.GetDirectoryName(targetPath.ItemSpec), filename);
                    TaskItem newItem = new TaskItem(tlbOutput);
                    newItem.SetMetadata("OutputGroup", "ComTypeLibraryOutput");
                    newItem.SetMetadata("ProjectFile", projectSource);
                    lTlbOutputs.Add(newItem);
                }
            }

            TlbOutputs = lTlbOutputs.ToArray();
            return true;
        }
    }
}
