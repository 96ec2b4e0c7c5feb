/*
 * Lists the NuGet packages a project resolves by building a helper project.
 * GetNugetPackagesResolved writes an embedded template, with the project's path substituted, to a
 * temporary file beside the project. It builds that file's GetResolvedNugetReferences target in a
 * BeginBuild/EndBuild session and returns the target's items. Any exception is printed to the
 * console and becomes an empty array; the session is ended and the temporary file removed in every
 * case.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using Selbedex.AdvInstVSIntegration.ExtUtils;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using Microsoft.Build.Logging;
using Microsoft.Build.Tasks;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    class NugetPackagesResolver
    {
        // Target to detect nuget packages is added dynamically to a dummy project
        private const string kDetectProjectTemplate = "Selbedex.AdvInstExtUtils.GetResolvedNugetReferences.proj";
        private const string kDetectProjectPathPlaceHolder = "<project_file_path>";
        private const string kResolveTargetName = "GetResolvedNugetReferences";

        public static ITaskItem[] GetNugetPackagesResolved(string aProjectFilePath)
        {
            using BuildManager bm = new BuildManager();
            // Example: C:\src\App\App.csproj gives C:\src\App\App.csproj.detect, in the project's
            // own folder.
            string detectProjectPath = aProjectFilePath + ".detect";

            try
            {
                
                BuildParameters buildParams = new BuildParameters(ProjectCollection.GlobalProjectCollection);
                bm.BeginBuild(buildParams);

                string detectionProject = GetEmbeddedResourceFile(kDetectProjectTemplate);
                // Escape replaces XML special characters such as & and <, so a path containing
                // them stays valid inside the template's XML.
                detectionProject = detectionProject.Replace(kDetectProjectPathPlaceHolder, SecurityElement.Escape(aProjectFilePath));
                File.WriteAllText(detectProjectPath, detectionProject);

                BuildRequestData req = new BuildRequestData(MSBuildOutputsManager.GetProjectFromFile(detectProjectPath).CreateProjectInstance(), new string[] { kResolveTargetName });
                BuildResult result = bm.PendBuildRequest(req).Execute();
                // A target that did not succeed yields an empty array. A missing target entry
                // throws and is caught below, with the same result.
                if (result.ResultsByTarget[kResolveTargetName].ResultCode == TargetResultCode.Success)
                {
                    return result.ResultsByTarget[kResolveTargetName].Items;
                }

                return new ITaskItem[] { };
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return new ITaskItem[] { };
            }
            finally
            {
                // Pairs with BeginBuild; PendBuildRequest is valid only between the two.
                bm.EndBuild();

                try
                {
                    if (File.Exists(detectProjectPath))
                    {
                        File.Delete(detectProjectPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Once the reader wraps the stream, stream is set to null, so the finally block disposes
        /// it only if the reader could not be created.
        /// </summary>
        private static string GetEmbeddedResourceFile(string filename)
        {
            Stream stream = null;
            try
            {
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);
                using (StreamReader reader = new StreamReader(stream))
                {
                    stream = null; // accepted in reader
                    return reader.ReadToEnd();
                }
			}
			finally
			{
                stream?.Dispose();
            }
		}
    }
}
