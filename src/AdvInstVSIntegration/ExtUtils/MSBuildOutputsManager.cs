using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Framework;

namespace Selbedex.AdvInstVSIntegration.ExtUtils
{
    /// <summary>
    /// Loads the projects that feed an installer and groups their output items by project.
    /// </summary>
    public class MSBuildOutputsManager
    {
        /// <summary>
        /// Output groups whose files may come relative to the project's target folder.
        /// </summary>
        public static readonly List<string> kTargetedOutputsGroups = new List<string>()
        {
            AdvInstConsts.OutputGrpSymbols,
            AdvInstConsts.OutputGrpDocumentation,
            AdvInstConsts.OutputGrpLocalizedResources
        };

        /// <summary>
        /// The project as loaded in the global project collection; it is loaded once and then reused.
        /// </summary>
        public static Project GetProjectFromFile(string aProjectPath)
        {
            string fullPath = Path.GetFullPath(aProjectPath);
            ProjectCollection collection = ProjectCollection.GlobalProjectCollection;
            return collection.GetLoadedProjects(fullPath).FirstOrDefault() ?? collection.LoadProject(fullPath);
        }

        /// <summary>
        /// One VsProjInfo per ProjectGuid, its groups keyed by OutputGroup in item order.
        /// </summary>
        public IEnumerable<VsProjInfo> GetProjectsOutputs(ITaskItem[] aOutputs)
        {
            List<VsProjInfo> projects = new List<VsProjInfo>();
            foreach (IGrouping<string, ITaskItem> projectOutputs in aOutputs.GroupBy(o => o.GetMetadata(AdvInstConsts.ProjectGuidMetadata)))
            {
                ITaskItem first = projectOutputs.First();
                projects.Add(new VsProjInfo()
                {
                    Id = projectOutputs.Key,
                    Name = first.GetMetadata(AdvInstConsts.ProjectNameMetadata),
                    CreateShortcut = first.GetMetadata(AdvInstConsts.CreateShortcutMetadata) != false.ToString(),
                    Groups = projectOutputs.GroupBy(o => o.GetMetadata(AdvInstConsts.OutputGroupMetadata))
                        .ToDictionary(g => g.Key, g => (IEnumerable<string>)g.Select(o => o.ItemSpec).ToList())
                });
            }

            return projects;
        }
    }
}
