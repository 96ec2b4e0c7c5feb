/*
 * Stamps each output file with its project's GUID, name and shortcut flag. Projects are indexed by
 * full path, and each non-website output is matched through its ProjectFile metadata. Outputs
 * whose project is not listed are dropped, while WebsiteOutput items pass through untouched.
 * OutputFiles is rewritten with the kept items in their original order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selbedex.AdvInstVSIntegration.ExtUtils;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    public class SetOutputFilesProjectInfo : Task
    {
        [Required]
        [Output]
        public ITaskItem[] OutputFiles { get; set; }

        [Required]
        public ITaskItem[] Projects { get; set; }

        public override bool Execute()
        {
            Dictionary<string, VsProjInfo> projectsMap = new Dictionary<string, VsProjInfo>();
            foreach (ITaskItem project in Projects)
            {
                // Add throws on two projects with the same full path, and new Guid throws if
                // Project is not a GUID; ToString("B") gives the braced form. CreateShortcut is
                // false only when the metadata is exactly "False".
                projectsMap.Add(
                    Path.GetFullPath(project.ItemSpec),
                    new VsProjInfo()
                    {
                        Id = new Guid(project.GetMetadata("Project")).ToString("B"),
                        Name = project.GetMetadata("Name"),
                        CreateShortcut = project.GetMetadata("CreateShortcut") != false.ToString()
                    });
            }

            List<ITaskItem> updatedOutputs = new List<ITaskItem>();

            foreach (ITaskItem output in OutputFiles)
            {
                VsProjInfo prjInfo;

                string outGroup = output.GetMetadata("OutputGroup");

                if (outGroup != "WebsiteOutput")
                {
                    // Relative paths resolve against the current directory, and map keys compare
                    // case-sensitively.
                    string projFilePath = Path.GetFullPath(output.GetMetadata("ProjectFile"));
                    if (!projectsMap.TryGetValue(projFilePath, out prjInfo))
                    {
                        continue;
                    }
                    // The metadata is set on the original item, not on a copy.
                    output.SetMetadata("ProjectGuid", prjInfo.Id);
                    output.SetMetadata("ProjectName", prjInfo.Name);
                    output.SetMetadata("CreateShortcut", prjInfo.CreateShortcut.ToString());
                }

                updatedOutputs.Add(output);
            }

            OutputFiles = updatedOutputs.ToArray();

            return true;
        }
    }
}
