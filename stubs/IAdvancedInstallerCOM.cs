// Stand-in for the installer tool's COM interface: not the real tool. It holds only the members that AiCom calls.
namespace Selbedex.AdvInstExtUtils.Core.COM
{
    public interface IAdvancedInstallerCOM
    {
        void LoadProject(string aAipFilePath);
        void NewProject(string aAipFilePath, string aProjectType, string aLanguage, bool aOverwrite);
        void ImportUwpAppx(string aAppxFile, string aResFolder);
        string ListLanguages();
        string IsMsiPackage();
        string GetLicInfo();
        string GetProperty(string aName);
        void SetProperty(string aName, string aValue);
        void SetVersion(string aVersion);
        string GetIcon();
        void SetIcon(string aIconPath);
        string ListDialogs();
        void AddBuild(string aBuildName, string aBuildType);
        void DeleteBuild(string aBuildName);
        string GetAppdir(string aBuildName);
        string GetShortcutdir(string aBuildName);
        string ListOsLc(string aBuildName);
        string ListSoftLc(string aBuildName);
        string GetBuildFiles(string aBuildName);
        void SetUwpAppxPlaforms(string aBuildName, string aPlatforms);
        string ListUwpAppxPlatforms(string aBuildName);
        string ListUwpAppxApplications(string aBuildName);
        void AddVsOutputGroup(string aProjectId, string aProjectName, string aOutputGroup, string aOutputs);
        void UpdateVsOutputGroup(string aProjectId, string aProjectName, string aOutputGroup, string aOutputs);
        void RemoveVsOutputGroup(string aProjectId, string aOutputGroup);
        void SetOutputLocation(string aBuildName, string aPath);
        string Build(string aBuildsList, bool aRebuild);
    }

    /// <summary>
    /// Stand-in: there is no COM proxy to register here, so this does nothing.
    /// </summary>
    public static class NativeMethods
    {
        public static void LocalRegisterProxyStub(out int aCookie)
        {
            aCookie = 0;
        }
    }
}
