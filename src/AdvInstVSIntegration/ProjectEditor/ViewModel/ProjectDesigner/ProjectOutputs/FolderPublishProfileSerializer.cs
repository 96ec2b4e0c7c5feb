/*
 * Moves folder publish settings between three forms: the PublishOutput entry of a ';'-separated
 * output-group string, a .pubxml file evaluated by MSBuild, and a new .pubxml written from
 * name/value pairs. Both readers fill a FolderPublishProfile through reflection, matching setting
 * names to its public property names, so a property added to that class is read with no change
 * here. The writer takes a dictionary rather than a profile, and no state is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Build.Evaluation;
using Selbedex.AdvInstVSIntegration.ExtUtils;

namespace Selbedex.AdvInstVSIntegration.ProjectEditor.ViewModel.ProjectDesigner.ProjectOutputs
{
    /// <summary>
    /// Reads folder publish profiles from output groups and .pubxml files, and writes them as .pubxml files.
    /// </summary>
    public class FolderPublishProfileSerializer
    {
        private const string kFolderPublishMethod = "FileSystem";

        /// <summary>
        /// The profile of the PublishOutput entry, written as PublishOutput#profile name#Name=Value#...
        /// </summary>
        public FolderPublishProfile DeserializeFromOutputGroup(string aOutputsToImport)
        {
            FolderPublishProfile profile = new FolderPublishProfile();
            // Takes the first entry that starts with the group name;
            // "PrimaryOutput;PublishOutput#Folder#PublishDir=bin\out#SelfContained=true" gives the
            // second entry.
            string publishOutput = aOutputsToImport.Split(';').FirstOrDefault(g => g.StartsWith(AdvInstConsts.OutputGrpPublish));
            if (publishOutput == null)
            {
                return profile;
            }

            // Skip(2) drops the group name and the profile name; settings with unknown names, or
            // with no '=', are passed over without an error.
            foreach (string setting in publishOutput.Split('#').Skip(2))
            {
                // A count of 2 keeps any later '=' in the value, so "PublishDir=a=b" sets
                // PublishDir to "a=b".
                string[] nameValue = setting.Split(new char[] { '=' }, 2);
                // GetProperty matches names case-sensitively, so "publishdir" sets nothing.
                PropertyInfo property = typeof(FolderPublishProfile).GetProperty(nameValue[0]);
                if (property != null && nameValue.Length == 2)
                {
                    property.SetValue(profile, nameValue[1]);
                }
            }

            return profile;
        }

        /// <summary>
        /// The folder profile a .pubxml holds, evaluated for the configuration and platform; null for other profiles.
        /// </summary>
        public FolderPublishProfile LoadFromFile(string aPubxmlPath, string aConfiguration, string aPlatform)
        {
            Dictionary<string, string> globalProperties = new Dictionary<string, string>
            {
                { "Configuration", aConfiguration },
                { "Platform", aPlatform }
            };

            // A collection of its own, disposed when the method ends, keeps the pubxml out of the
            // global collection that GetProjectFromFile reuses. It also makes Configuration and
            // Platform apply only to this evaluation.
            using (ProjectCollection collection = new ProjectCollection(globalProperties))
            {
                Project pubxml = collection.LoadProject(aPubxmlPath);
                // PublishProtocol is tried first, and WebPublishMethod only when it is empty;
                // GetPropertyValue gives an empty string for a property that is not set.
                string publishMethod = pubxml.GetPropertyValue("PublishProtocol");
                if (string.IsNullOrEmpty(publishMethod))
                {
                    publishMethod = pubxml.GetPropertyValue("WebPublishMethod");
                }

                if (publishMethod != kFolderPublishMethod)
                {
                    return null;
                }

                FolderPublishProfile profile = new FolderPublishProfile();
                foreach (PropertyInfo property in typeof(FolderPublishProfile).GetProperties())
                {
                    // Unset properties become empty strings here, whereas
                    // DeserializeFromOutputGroup leaves them null. Equals therefore tells such a
                    // pair apart.
                    property.SetValue(profile, pubxml.GetPropertyValue(property.Name));
                }

                return profile;
            }
        }

        /// <summary>
        /// Writes a .pubxml whose property group holds the non-empty values.
        /// </summary>
        public void SerializeToProjectFile(Dictionary<string, string> aProperties, string aProfilePath)
        {
            // Null and empty values are left out, so an unset setting writes no element; the root
            // gets no namespace or attributes, only Project/PropertyGroup.
            XElement propertyGroup = new XElement("PropertyGroup",
                aProperties.Where(p => !string.IsNullOrEmpty(p.Value)).Select(p => new XElement(p.Key, p.Value)));
            new XDocument(new XElement("Project", propertyGroup)).Save(aProfilePath);
        }
    }
}
