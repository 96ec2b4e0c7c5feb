using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Build.Execution;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
    /// <summary>
    /// Gets the output of a web project.
    /// </summary>
    public class GetWebsiteProjectOutputs : Task
    {
        // Detect.proj template is embedded in assembly
        private const string kDetectProjectTemplate = "Selbedex.AdvInstExtUtils.DetectProjectTemplate.proj";
        /// <summary>
        /// Placeholders replaced in the embedded template.
        /// </summary>
        private const string kProjectGuidPlaceHolder = "#ProjectGUID#";
        private const string kConfigurationPlaceHolder = "#Configuration#";
        private const string kPlatformPlaceHolder = "#Platform#";

        // The web project filen name while the Detection target is invoked
        private const string kWebsiteProjectFileName = "Detect.proj";

        // Target used for package creations
        private const string kDetectionTarget = "PipelineCollectFilesPhase";

        // Item's DestinationRelativePath metadata
        private const string kRelativePathMetadata = "DestinationRelativePath";

        // Item Exclude metadata
        private const string kExcludeMetadata = "Exclude";

        // The main web.config file is expected to be transformed
        // Other config files should be ignored as they are not valid for all deployments methods
        private static readonly string[] kIgnoreFileNames = new string[]
            {
                "Web.Debug.config", "Web.Release.config", kWebsiteProjectFileName,
            };

        [Required]
        public ITaskItem[] WebsiteRefrences { get; set; }

        [Output]
        public ITaskItem[] WebOutputs { get; set; }

        public override bool Execute()
        {
            List<ITaskItem> outputs = new List<ITaskItem>();

            // When Detecting the dependencies we cannot invoke the PipelineCollectFilesPhase target on our web project
            // We have to generate a Detect.proj file to do it

            foreach (ITaskItem website in WebsiteRefrences)
            {
                // For website projects this is a folder, so a Detect.proj file is written inside
                // it and deleted once detection is done.
                string websiteProject = website.GetMetadata("FullPath");
                string projectGuid = website.GetMetadata("Project");
                string projectName = website.GetMetadata("Name");
                if (File.Exists(websiteProject) == false)
                {
                    // This is case of Website projects: the returned item is not the real project but the "website folder"
                    string template = GetEmbeddedResourceFile(kDetectProjectTemplate);
                    template = template.Replace(kProjectGuidPlaceHolder, projectGuid);
                    template = template.Replace(kConfigurationPlaceHolder, website.GetMetadata("Configuration"));
                    template = template.Replace(kPlatformPlaceHolder, website.GetMetadata("Platform"));
                    websiteProject = Path.Combine(websiteProject, kWebsiteProjectFileName);
                    File.WriteAllText(websiteProject, template);
                }

                try
                {
                    BuildRequestData buildReq = new BuildRequestData
                        (websiteProject, new Dictionary<string, string>(), null, new string[] { kDetectionTarget }, null);
                    using BuildManager bm = new BuildManager();
                    BuildParameters buildParams = new BuildParameters();
                    // A separate build runs the packaging pipeline's file collection target, and its
                    // items are the files to deploy.
                    BuildResult res = bm.Build(buildParams, buildReq);
                    // For website projects, by default, the website dir is target dir 
                    // Also, no ResolvedFilesToPublish are generated for publishing
                    // publishing using the GetProjectPublishFile task will try to copy the website dir, instead of target dir-->errors

                    // We'll compute relative paths to "website.ItemSpec"
                    string basePath = Path.GetDirectoryName(websiteProject);
                    // Throws if the target produced no result.
                    IEnumerable<ITaskItem> websiteTargetOutputs = res.ResultsByTarget[kDetectionTarget].Items;
                    foreach (ITaskItem item in websiteTargetOutputs)
                    {
                        // Items flagged with Exclude "True", in any letter case, are dropped.
                        if (string.Equals(item.GetMetadata(kExcludeMetadata), true.ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string destPath = item.GetMetadata(kRelativePathMetadata);
                        string filename = Path.GetFileName(destPath);
                        if (kIgnoreFileNames.Contains(filename))
                        {
                            continue;
                        }

                        // Output paths are the deploy-relative paths joined to the project's folder.
                        TaskItem newItem = new TaskItem(Path.Combine(basePath, destPath));
                        newItem.SetMetadata("ProjectGuid", projectGuid);
                        newItem.SetMetadata("ProjectName", projectName);
                        outputs.Add(newItem);
                    }
                }
                finally
                {
                    // Only a generated Detect.proj is deleted, also when the build throws.
                    if (websiteProject.EndsWith(kWebsiteProjectFileName))
                    {
                        File.Delete(websiteProject);
                    }
                }
            }

            WebOutputs = outputs.ToArray();
            return true;
        }

        private string GetEmbeddedResourceFile(string filename)
        {
            Stream stream = null;
            try
            {
                stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(filename);
                using (StreamReader reader = new StreamReader(stream))
                {
                    // The reader now owns the stream; clearing the variable stops the finally from
                    // disposing it twice.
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
