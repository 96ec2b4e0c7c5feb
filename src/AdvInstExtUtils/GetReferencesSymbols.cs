/*
 * Gathers debug symbol files from the project references whose ProjectFile metadata names one of
 * the Projects items. Execute keeps only ProjectReference entries, and for each match GetSymbols
 * builds the referenced project's DebugSymbolsProjectOutputGroup target through MSBuildUtils. It
 * then tags each returned item with the reference's ProjectFile.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    public class GetReferencesSymbols : Task
    {
        public static readonly string kSymbolsTarget = "DebugSymbolsProjectOutputGroup";

        public static readonly string kDepSourceMeta = "ReferenceSourceTarget";
        public static readonly string kDepSourceProject = "ProjectReference";


        [Required]
        public ITaskItem[] Projects { get; set; }

        [Required]
        public ITaskItem[] References { get; set; }

        [Output]
        public ITaskItem[] Symbols { get; set; }



        public override bool Execute()
        {
            // A project listed twice is kept once.
            Dictionary<string, ITaskItem> projFiles = Projects.DistinctBy(prj => prj.ItemSpec).ToDictionary(prj => prj.ItemSpec);
            List<ITaskItem> resultingSymbols = new List<ITaskItem>();

            foreach (ITaskItem item in References)
            {
                // References from other sources, whose ReferenceSourceTarget is not
                // ProjectReference, are skipped.
                if (!IsProjectReference(item))
                {
                    continue;
                }

                string projFile = item.GetMetadata("ProjectFile");
                if (projFiles.ContainsKey(projFile) == false)
                {
                    continue;
                }

                // Debug symbols are requested only for the projects contributing output file to this installer
                // This project is resolved to "BuildProjectReferences = false" if not
                IEnumerable<ITaskItem> symbols = this.GetSymbols(item, projFile);
                resultingSymbols.AddRange(symbols);
            }

            Symbols = resultingSymbols.ToArray();
            return true;
        }

        private bool IsProjectReference(ITaskItem aItem)
        {
            return aItem.GetMetadata(kDepSourceMeta) == kDepSourceProject;
        }

        private IEnumerable<ITaskItem> GetSymbols(ITaskItem aItem, string aProjectFile)
        {
            List<ITaskItem> items = new List<ITaskItem>();
            // The target is built on the MSBuildSourceProjectFile path, while the tag applied
            // below is the reference's ProjectFile.
            List<ITaskItem> symbolItems = MSBuildUtils.GetProjectTargetOutputs(aItem.GetMetadata("MSBuildSourceProjectFile"), kSymbolsTarget);
            foreach (ITaskItem item in symbolItems)
            {
                item.SetMetadata("ProjectFile", aProjectFile);
                // ProjectFile is set on the built item before it is copied, so the new TaskItem
                // carries it.
                TaskItem ti = new TaskItem(item);
                items.Add(ti);
            }  
            return items;
        }
    }
}
