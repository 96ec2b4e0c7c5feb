/*
 * Builds one target of a project and returns the items that target produced. The project comes
 * from MSBuildOutputsManager.GetProjectFromFile and is turned into an instance. It is then built
 * with the global project collection by a BuildManager that is disposed on return.
 */
using System.Collections.Generic;
using System.Linq;
using Selbedex.AdvInstVSIntegration.ExtUtils;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;

namespace Selbedex.AdvInstExtUtils
{
    public class MSBuildUtils
    {
        public static List<ITaskItem> GetProjectTargetOutputs(string aProjectPath, string aTarget)
        {
            using BuildManager bm = new BuildManager();
            BuildParameters buildParams = new BuildParameters(ProjectCollection.GlobalProjectCollection);
            Project project = MSBuildOutputsManager.GetProjectFromFile(aProjectPath);
            BuildRequestData req = new BuildRequestData(project.CreateProjectInstance(), new string[] { aTarget });
            BuildResult result = bm.Build(buildParams, req);
            // A build with no results for the target yields an empty list rather than null.
            if (result.HasResultsForTarget(aTarget))
            {
                return result[aTarget].Items.ToList();
            }

            return new List<ITaskItem>();
        }

    }
}
