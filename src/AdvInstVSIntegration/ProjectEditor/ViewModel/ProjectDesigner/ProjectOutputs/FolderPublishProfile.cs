/*
 * Holds the seven publish settings as raw strings and compares two profiles by the text of each
 * setting. A profile read from an output-group string can therefore be matched against one loaded
 * from a .pubxml file.
 */
namespace Selbedex.AdvInstVSIntegration.ProjectEditor.ViewModel.ProjectDesigner.ProjectOutputs
{
    /// <summary>
    /// The settings of a folder publish profile, kept as the text MSBuild reads them in.
    /// </summary>
    public class FolderPublishProfile
    {
        public string PublishDir { get; set; }
        public string TargetFramework { get; set; }
        public string RuntimeIdentifier { get; set; }
        /// <summary>
        /// Boolean settings stay as text, so "true" and "True" differ under Equals, which compares
        /// each value ordinally as it was read.
        /// </summary>
        public string SelfContained { get; set; }
        public string PublishSingleFile { get; set; }
        public string PublishReadyToRun { get; set; }
        public string PublishTrimmed { get; set; }

        public override bool Equals(object aOther)
        {
            FolderPublishProfile other = aOther as FolderPublishProfile;

            if (other == null)
            {
                return false;
            }

            // Two null values count as equal, but null and an empty string do not.
            return this.PublishDir == other.PublishDir
                && this.TargetFramework == other.TargetFramework
                && this.RuntimeIdentifier == other.RuntimeIdentifier
                && this.SelfContained == other.SelfContained
                && this.PublishSingleFile == other.PublishSingleFile
                && this.PublishReadyToRun == other.PublishReadyToRun
                && this.PublishTrimmed == other.PublishTrimmed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
