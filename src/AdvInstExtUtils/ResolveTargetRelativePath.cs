/*
 * Turns relative output paths into absolute ones. A first pass maps each TargetPath item's
 * ProjectGuid to its folder. A second pass copies every output and resolves relative items in
 * MSBuildOutputsManager.kTargetedOutputsGroups: DocumentationOutput against the project file's
 * folder, other groups against that target folder. Items keep their order and metadata.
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
    public class ResolveTargetRelativePath : Task
    {
        [Required]
        public ITaskItem[] Outputs { get; set; }

        [Output]
        public ITaskItem[] ResolvedOutputs { get; set; }

        public override bool Execute()
        {
            List<ITaskItem> resolvedItems = new List<ITaskItem>();

            Dictionary<string, string> targetDirByProjGuid = new Dictionary<string, string>();
            foreach (ITaskItem item in Outputs)
            {
                if (item.GetMetadata("OutputGroup") != "TargetPath")
                {
                    continue;
                }

                string targetPath = item.ItemSpec;
                string projGuid = item.GetMetadata("ProjectGuid");
                // The trailing separator makes the Uri base a folder, so relative paths are
                // resolved inside it.
                targetDirByProjGuid.Add(projGuid, Path.GetDirectoryName(targetPath) + Path.DirectorySeparatorChar);
            }

            foreach (ITaskItem item in Outputs)
            {
                TaskItem clone = new TaskItem(item);

                string outputGroup = item.GetMetadata("OutputGroup");
                // Absolute paths and groups outside the list pass through as plain copies.
                if (MSBuildOutputsManager.kTargetedOutputsGroups.Contains(outputGroup) && Uri.TryCreate(item.ItemSpec, UriKind.Absolute, out Uri tmpUri) == false)
                {
                    Uri currentDir;

                    if (outputGroup == "DocumentationOutput")
                    {
                        // $(OutputPath) can be not configured to get the solution "outdir"
                        string project = item.GetMetadata("ProjectFile");
                        currentDir = new Uri(Path.GetDirectoryName(project) + Path.DirectorySeparatorChar);
                    }
                    else 
                    {
                        // Other output types are resolved towards OutputPath (i.e target folder) (original targets execution context)
                        string projGuid = clone.GetMetadata("ProjectGuid");
                        // Throws KeyNotFoundException when no TargetPath item carried this
                        // ProjectGuid.
                        currentDir = new Uri(targetDirByProjGuid[projGuid]);
                    }

                    // Example: base C:\p\bin\Debug\ and item App.pdb give C:\p\bin\Debug\App.pdb.
                    Uri newItemUri = new Uri(currentDir, item.ItemSpec);
                    clone = new TaskItem(newItemUri.LocalPath);
                    // The new item is built from the path alone, so the original metadata is
                    // copied across.
                    item.CopyMetadataTo(clone);
                }
                resolvedItems.Add(clone);
            }

            ResolvedOutputs = resolvedItems.ToArray();
            return true;
        }
    }
}
