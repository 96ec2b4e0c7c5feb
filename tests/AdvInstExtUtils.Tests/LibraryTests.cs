/*
 * Tests two implementations of IAdvInstCore, AiCommandLine and AiCom, along with the AICmndBase
 * and Execute runners and the tool path lookups, all against the tool found at TestEnv.ToolRoot.
 * Each test class derives from ToolTestBase, which gives every test a fresh directory, a Setup.aip
 * path and a small App.dll, and builds the project lists and appx package the commands take. The
 * two core test classes create a new project at that path in their constructors, so every test
 * starts from a freshly created DefaultBuild project. All three classes share the "Tool"
 * collection, so none of them run in parallel while one test changes and restores the
 * AdvancedInstallerRoot variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Selbedex.AdvInstExtUtils;
using Selbedex.AdvInstExtUtils.AICommands;
using Selbedex.AdvInstExtUtils.Core;
using Selbedex.AdvInstExtUtils.Core.COM;
using Xunit;
using AIPathFromRegistry = Selbedex.AdvInstVSIntegration.ExtUtils.AIPathFromRegistry;

namespace AdvInstExtUtils.Tests
{
    /// <summary>
    /// The IAdvInstCore library and the command runner against the stand-in tool, found through
    /// AdvancedInstallerRoot; one collection, since they share that variable and AiCom's server.
    /// </summary>
    [CollectionDefinition("Tool", DisableParallelization = true)]
    public class ToolCollection
    {
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own mDir; asserting on
    /// ToolRoot makes each test fail at once when no tool root is known.
    /// </summary>
    public abstract class ToolTestBase
    {
        /// <summary>
        /// Maps a build name to the build type number, in the form LoadData takes: 0 for the
        /// default build and 7 for the UWP appx build, which matches the mBuildType of "7" read
        /// back after NewUwpAppxProject.
        /// </summary>
        protected static readonly Dictionary<string, int> kDefaultBuild = new Dictionary<string, int> { { "DefaultBuild", 0 } };
        protected static readonly Dictionary<string, int> kUwpBuild = new Dictionary<string, int> { { "BuildUwpAppX", 7 } };
        /// <summary>
        /// Field initializers run before the constructor body, so mAip and mFile can already be
        /// combined from mDir there.
        /// </summary>
        protected readonly string mDir = TestEnv.NewDir();
        protected readonly string mAip;
        protected readonly string mFile;

        protected ToolTestBase()
        {
            Assert.NotNull(TestEnv.ToolRoot);
            mAip = Path.Combine(mDir, "Setup.aip");
            mFile = Path.Combine(mDir, "App.dll");
            // The file is given content so it exists on disk; the runner test shows the tool
            // warning with "does not exist" for an output path that is missing.
            File.WriteAllText(mFile, "dll");
        }

        /// <summary>
        /// Builds one project with a fixed Guid, named App, whose only group PrimaryOutput holds
        /// the given files; called with no arguments, the group is empty, which SaveAipData uses to
        /// clear a build's files.
        /// </summary>
        protected List<AdvInstVsProject> Projects(params string[] aPrimaryFiles)
        {
            AdvInstVsProject project = new AdvInstVsProject { Guid = new Guid("0a0b0c0d-0000-4000-8000-000000000001"), Name = "App" };
            project.Groups.Add(new OutputGroup("PrimaryOutput"));
            project.Groups[0].Files.AddRange(aPrimaryFiles);
            return new List<AdvInstVsProject> { project };
        }

        protected string MakeAppx()
        {
            string appx = Path.Combine(mDir, "Shop.appx");
            using (ZipArchive zip = ZipFile.Open(appx, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("AppxManifest.xml").Open()))
            {
                writer.Write(@"<Package xmlns=""http://schemas.microsoft.com/appx/manifest/foundation/windows10"">
  <Identity Name=""Shop"" Version=""2.1.0.0"" ProcessorArchitecture=""x64"" />
  <Properties><DisplayName>Shop</DisplayName><PublisherDisplayName>Acme</PublisherDisplayName></Properties>
  <Applications><Application Id=""App"" Executable=""Shop.exe"" /></Applications>
</Package>");
            }

            return appx;
        }
    }

    [Collection("Tool")]
    public class AiCommandLineTests : ToolTestBase
    {
        private readonly AiCommandLine mCore = new AiCommandLine();

        public AiCommandLineTests()
        {
            // Language "en" with empty second argument gives a project with one DefaultBuild,
            // which every test here loads.
            mCore.NewProject(mAip, "", "en", true);
        }

        [Fact]
        public void NewProject_ThenLoadData_GivesItsPropertiesAndBuilds()
        {
            RawData data = mCore.LoadData(mAip, kDefaultBuild);

            Assert.Equal("Setup", data.mProductName);
            Assert.Equal("1.0.0", data.mProductVersion);
            // The upgrade code must be a braced GUID: 36 characters of uppercase hex digits and
            // dashes.
            Assert.Matches("^{[0-9A-F-]{36}}$", data.mUpgradeCode);
            RawBuildData build = Assert.Single(data.mBuilds);
            Assert.Equal("DefaultBuild", build.mBuildName);
            Assert.Equal(@"[ProgramFilesFolder][Manufacturer]\[ProductName]", build.mAppDir);
            Assert.Equal("[ProgramMenuFolder][ProductName]", build.mShortcutDir);
            // A second load of the unchanged file must compare equal to the first.
            Assert.Equal(data, mCore.LoadData(mAip, kDefaultBuild));
        }

        [Fact]
        public void SaveAipData_ThenLoadData_GivesTheChangesAndDropsAnEmptiedGroup()
        {
            RawData data = mCore.LoadData(mAip, kDefaultBuild);
            data.mProductName = "Shop";
            data.mCompanyName = "Acme";
            // mComments is changed, but the actions list has no entry for comments, so the reload
            // shows "" and not "kept out".
            data.mComments = "kept out";
            // Only the listed SaveActions are written; Files takes the output groups from
            // Projects(mFile).
            mCore.SaveAipData(mAip, new List<SaveActions> { SaveActions.ProductName, SaveActions.Manufacturer, SaveActions.Files }, Projects(mFile), "", data);

            RawData saved = mCore.LoadData(mAip, kDefaultBuild);
            Assert.Equal(new[] { "Shop", "Acme", "" }, new[] { saved.mProductName, saved.mCompanyName, saved.mComments });
            // mFiles is a single string, so with one file it is just that file's path.
            Assert.Equal(mFile, saved.mBuilds[0].mFiles);

            // Saving Files again with an empty PrimaryOutput group removes the group, so the
            // build's files read back as "".
            mCore.SaveAipData(mAip, new List<SaveActions> { SaveActions.Files }, Projects(), "", saved);
            Assert.Equal("", mCore.LoadData(mAip, kDefaultBuild).mBuilds[0].mFiles);
        }

        [Fact]
        public void CreateBuild_AddsTheBuildAndReadsItBack()
        {
            // The new build comes back read from the project, with the same default APPDIR as
            // DefaultBuild even though RawData is empty.
            RawBuildData build = mCore.CreateBuild(mAip, "DefaultBuild2", 0, new List<SaveActions>(), new List<AdvInstVsProject>(), "", new RawData());

            Assert.Equal("DefaultBuild2", build.mBuildName);
            Assert.Equal(@"[ProgramFilesFolder][Manufacturer]\[ProductName]", build.mAppDir);
            XElement aip = XElement.Load(mAip);
            // Edits the second BUILD element straight in the XML, so the reload proves LoadData
            // reads APPDIR per build, in the order of the dictionary.
            aip.Elements("BUILD").Last().SetAttributeValue("APPDIR", "[AppDataFolder]Two");
            aip.Save(mAip);
            RawData data = mCore.LoadData(mAip, new Dictionary<string, int> { { "DefaultBuild", 0 }, { "DefaultBuild2", 0 } });
            Assert.Equal(new[] { @"[ProgramFilesFolder][Manufacturer]\[ProductName]", "[AppDataFolder]Two" }, data.mBuilds.Select(b => b.mAppDir));
        }

        [Fact]
        public void UpdateOutputFiles_GivesTheFilesOfEachBuild()
        {
            // Returns one entry per requested build name, mapping it to that build's files.
            Dictionary<string, string> files = mCore.UpdateOutputFiles(mAip, Projects(mFile), "", new List<string> { "DefaultBuild" });

            Assert.Equal(new Dictionary<string, string> { { "DefaultBuild", mFile } }, files);
        }

        [Fact]
        public void ExecuteTasks_SendsTheGroupsAndBuilds()
        {
            // For AiCommandLine the tool's text output is returned; it holds the build command
            // line, the target Setup.msi under the given output folder and each group's files.
            string output = mCore.ExecuteTasks(Projects(mFile), mAip, "DefaultBuild", Path.Combine(mDir, "out"), false);

            Assert.Contains("build -buildslist \"DefaultBuild\" -drop_content", output);
            Assert.Contains($"Building \"DefaultBuild\" into \"{Path.Combine(mDir, "out", "Setup.msi")}\"", output);
            Assert.Contains("  PrimaryOutput: " + mFile, output);
        }

        [Fact]
        public void SetProjectType_ChangesTheProjectsType()
        {
            // SetProjectType rewrites the "type" attribute on the project's root element.
            mCore.SetProjectType(mAip, "enterprise");

            Assert.Equal("enterprise", XElement.Load(mAip).Attribute("type").Value);
        }

        [Fact]
        public void NewUwpAppxProject_ThenSynchronizeProjectOutputs_GivesTheUwpInfoPerBuild()
        {
            mCore.NewUwpAppxProject(mAip, "en", true);
            // The outputs argument is the group name and path joined with '#'; the last argument
            // comes back as the UWP entry point of the build.
            mCore.SynchronizeProjectOutputs(mAip, Projects()[0].Guid, "App", "PrimaryOutput#" + mFile, "App.exe");

            Assert.Equal(new Dictionary<string, string> { { "BuildUwpAppX", "App.exe" } }, mCore.GetUwpInfoPerBuild(mAip, new List<string> { "BuildUwpAppX" }));
            Assert.Equal(mFile, mCore.LoadData(mAip, kUwpBuild).mBuilds[0].mFiles);
            // The UWP project has only BuildUwpAppX, so asking for DefaultBuild fails;
            // AiCommandLine raises its own exception type, where AiCom raises ArgumentException.
            Assert.Throws<AiCommandLineException>(() => mCore.LoadData(mAip, kDefaultBuild));
        }

        [Fact]
        public void NewProjectImportUwpAppx_AndNewProjectImport_TakeThePackage()
        {
            string appx = MakeAppx();
            // Two import paths are checked: NewProjectImportUwpAppx fills an existing project path
            // from the appx, and NewProjectImport creates a new aip beside it from the same appx.
            mCore.NewProjectImportUwpAppx(mAip, appx);
            string imported = Path.Combine(mDir, "Imported.aip");
            mCore.NewProjectImport(appx, imported);

            foreach (string aip in new[] { mAip, imported })
            {
                RawData data = mCore.LoadData(aip, kUwpBuild);
                Assert.Equal(new[] { "Shop", "Acme", "2.1.0.0", "x64" }, new[] { data.mProductName, data.mCompanyName, data.mProductVersion, data.mBuilds[0].mTargetPlatforms });
                Assert.Equal("Shop.exe", mCore.GetUwpInfoPerBuild(aip, new List<string> { "BuildUwpAppX" })["BuildUwpAppX"]);
            }
        }

        [Fact]
        public void Languages_ContentType_AndLicenseInfo()
        {
            // Languages come one per line; each line is trimmed because it may still carry a '\r'.
            Assert.Contains("de", mCore.GetSupportedLanguages().Split('\n').Select(l => l.Trim()));
            // A standard project reports "True" (a UWP one reports "False" under AiCom), and a
            // missing file gives "" and not an exception.
            Assert.Equal("True", mCore.GetAipContentType(mAip).Trim());
            Assert.Equal("", mCore.GetAipContentType(Path.Combine(mDir, "Missing.aip")));
            Assert.Contains("No license is registered", mCore.GetLicenseInfo(mAip));
        }

        [Fact]
        public void AFailingCommand_RaisesAiCommandLineExceptionNamingTheProjectAndItsCommands()
        {
            string missing = Path.Combine(mDir, "Missing.aip");

            // Loading a file that does not exist fails inside the tool; AiCom fails with
            // FileNotFoundException here instead.
            AiCommandLineException error = Assert.Throws<AiCommandLineException>(() => mCore.LoadData(missing, kDefaultBuild));

            Assert.Equal(1, error.ReturnCode);
            // The message names the aip twice, as the process argument and as the project, and
            // then lists the commands sent.
            Assert.Contains($"Invalid process execution \"{missing}\" - Aip File \"{missing}\"", error.Message);
            // The commands LoadData sends are joined with '#', starting with the ProductName and
            // ProductVersion queries.
            Assert.Contains("GetProperty ProductName#GetProperty ProductVersion#", error.Message);
            // The unknown language code "xx" makes project creation fail with the same exception.
            Assert.Throws<AiCommandLineException>(() => mCore.NewProject(mAip, "", "xx", true));
        }
    }

    [Collection("Tool")]
    public class AiComTests : ToolTestBase
    {
        private readonly AiCom mCore = new AiCom();

        public AiComTests()
        {
            // Creates the project through AiCom, so the tests below start from the same
            // DefaultBuild layout as the command line tests.
            mCore.NewProject(mAip, "", "en", true);
        }

        [Fact]
        public void SaveAipData_ThenLoadData_FromTheFile_AfterAnotherInstanceLoadsAnotherProject()
        {
            // A second project and a second AiCom instance are used so that, after the save, AiCom
            // has a different project loaded; the reloads below must then come from the file.
            string other = Path.Combine(mDir, "Other.aip");
            mCore.NewProject(other, "", "en", true);
            XElement aip = XElement.Load(mAip);
            // Adds the OsLc and SoftLc attributes by hand to check that LoadData maps them to
            // mOsLC and mSoftLC.
            aip.Element("BUILD").Add(new XAttribute("OsLc", "Windows 10"), new XAttribute("SoftLc", ".NET 8"));
            aip.Save(mAip);
            RawData data = mCore.LoadData(mAip, kDefaultBuild);
            Assert.Equal(new[] { "Windows 10", ".NET 8" }, new[] { data.mBuilds[0].mOsLC, data.mBuilds[0].mSoftLC });
            data.mProductName = "Shop";
            // With an empty actions list AiCom still writes the product name and the files; the
            // command line version needs SaveActions.Files for the files.
            mCore.SaveAipData(mAip, new List<SaveActions>(), Projects(mFile), "", data);
            new AiCom().LoadData(other, kDefaultBuild);

            // Both readers must see the saved name and files, and AiCommandLine reads only what
            // was written to disk.
            foreach (IAdvInstCore reader in new IAdvInstCore[] { mCore, new AiCommandLine() })
            {
                RawData saved = reader.LoadData(mAip, kDefaultBuild);
                Assert.Equal("Shop", saved.mProductName);
                Assert.Equal(mFile, saved.mBuilds[0].mFiles);
            }

            Assert.Throws<FileNotFoundException>(() => mCore.LoadData(Path.Combine(mDir, "Missing.aip"), kDefaultBuild));
        }

        [Fact]
        public void CreateBuild_GivesEachGivenBuildItsOwnPlatforms()
        {
            RawData data = new RawData();
            // Only DefaultBuild is given platforms, so the test can show where CreateBuild writes
            // them.
            data.mBuilds.Add(new RawBuildData("DefaultBuild", 0) { mTargetPlatforms = "x64" });

            RawBuildData build = mCore.CreateBuild(mAip, "Store", 7, new List<SaveActions>(), Projects(mFile), "", data);

            // The new Store build of type 7 gets no platforms and takes its files from
            // Projects(mFile).
            Assert.Equal(new[] { "Store", "", mFile }, new[] { build.mBuildName, build.mTargetPlatforms, build.mFiles });
            // The x64 given for DefaultBuild is written to that existing build's Platforms
            // attribute.
            Assert.Equal("x64", (string)XElement.Load(mAip).Element("BUILD").Attribute("Platforms"));
        }

        [Fact]
        public void ExecuteTasks_SendsTheGroupsBeforeTheBuild_OfOneOrAllBuilds()
        {
            // AiCom returns "" for the build output, so the test checks the project afterwards.
            Assert.Equal("", mCore.ExecuteTasks(Projects(mFile), mAip, "DefaultBuild", Path.Combine(mDir, "out"), false));

            // UpdateOutputFiles, called with no projects, still shows mFile, so ExecuteTasks had
            // sent the groups into the project before building.
            Assert.Equal(mFile, mCore.UpdateOutputFiles(mAip, new List<AdvInstVsProject>(), "", new List<string> { "DefaultBuild" })["DefaultBuild"]);
            mCore.CreateBuild(mAip, "Release", 0, new List<SaveActions>(), new List<AdvInstVsProject>(), "", new RawData());
            // The build name "All" applies to every build: with DefaultBuild and Release, both get
            // OutputLocation set to the "all" folder.
            Assert.Equal("", mCore.ExecuteTasks(Projects(mFile), mAip, "All", Path.Combine(mDir, "all"), false));
            Assert.Equal(new[] { Path.Combine(mDir, "all"), Path.Combine(mDir, "all") },
                XElement.Load(mAip).Elements("BUILD").Select(b => (string)b.Attribute("OutputLocation")));
        }

        [Fact]
        public void NewUwpAppxProject_ReplacesTheLoadedProject()
        {
            RawData data = mCore.LoadData(mAip, kDefaultBuild);
            data.mProductName = "Old";
            // Saves the name "Old" so the test can tell whether the next project replaces the
            // loaded one or reuses it.
            mCore.SaveAipData(mAip, new List<SaveActions>(), new List<AdvInstVsProject>(), "", data);
            mCore.NewUwpAppxProject(mAip, "en", true);

            RawData uwp = mCore.LoadData(mAip, kUwpBuild);
            // The name is back to "Setup" and the only build is type 7, so NewUwpAppxProject
            // replaced the project.
            Assert.Equal(new[] { "Setup", "7" }, new[] { uwp.mProductName, Assert.Single(uwp.mBuilds).mBuildType.ToString() });
            Assert.Equal("False", mCore.GetAipContentType(mAip));
            Assert.Throws<ArgumentException>(() => mCore.LoadData(mAip, kDefaultBuild));
        }
    }

    [Collection("Tool")]
    public class ToolRunTests : ToolTestBase
    {
        [Fact]
        public void Execute_RaisesExecuteCompletedWithWarningsTrimmed_AndAFailureEmptiesTheOutput()
        {
            // Creates the project that the /execute run below works on.
            new AiCommandLine().NewProject(mAip, "", "", true);
            string aic = Path.Combine(mDir, "build.aic");
            // The command file starts with the ";aic" line, sends a group whose one output does
            // not exist, then builds.
            File.WriteAllLines(aic, new[] { ";aic", "UpdateVsOutputGroup -project_id \"{A}\" -project_name \"App\" -output_group \"PrimaryOutput\" -outputs \"/missing.dll\"", "build" });
            string arguments = $"/execute \"{mAip}\" \"{aic}\"";
            // AICmndBase returns the tool's exit code and gives the raw output, in which warnings
            // are wrapped in WARNING tags.
            Assert.Equal(0, new AICmndBase(arguments, TestEnv.ToolRoot).Execute(out string raw));
            Assert.Contains("<WARNING>\"/missing.dll\" does not exist.</WARNING>", raw);

            Execute run = new Execute(arguments, TestEnv.ToolRoot);
            ManualResetEventSlim completed = new ManualResetEventSlim();
            // Start returns before the run ends, so the test waits on ExecuteCompleted, for at
            // most one minute.
            run.ExecuteCompleted += (sender, args) => completed.Set();
            run.Start();

            Assert.True(completed.Wait(TimeSpan.FromMinutes(1)));
            // Output equals the raw text with the whole WARNING element removed.
            Assert.Equal(raw.Replace("<WARNING>\"/missing.dll\" does not exist.</WARNING>", ""), run.Output);
            Execute failing = new Execute("/NoSuchCommand", TestEnv.ToolRoot);
            // An unknown command returns 1 and leaves Output empty.
            Assert.Equal(1, failing.RunProcessAndWait());
            Assert.Equal("", failing.Output);
        }

        [Fact]
        public void ToolPaths_ComeFromTheVariable_WhereTheRegistryIsNotThere()
        {
            new AiCommandLine().NewProject(mAip, "", "", true);

            // With the variable set and no registry entries, AIPath gives the variable's folder
            // while every registry lookup below gives an empty or not-installed result.
            Assert.Equal(TestEnv.ToolRoot, AIPath.GetLatestVerRootPath());
            Assert.Equal("", AIPathFromRegistry.GetLatestVerRootPath());
            Assert.Equal("", AIPathFromRegistry.GetComPathBasedOnAip(mAip));
            // The version read from the project that NewProject just created is 24.2.0.0.
            Assert.Equal(new Version(24, 2, 0, 0), AIPathFromRegistry.GetAdvinstVerFromAip(mAip));
            Assert.False(AIPathFromRegistry.RunsExpressMode());
            Assert.Equal(AIPathFromRegistry.AdvinstState.NotInstalled, AIPathFromRegistry.GetAdvinstState());
            try
            {
                // Points the variable at a folder that does not exist, for which AIPath must give
                // null.
                Environment.SetEnvironmentVariable("AdvancedInstallerRoot", Path.Combine(mDir, "none"));
                Assert.Null(AIPath.GetLatestVerRootPath());
            }
            finally
            {
                // Restores the variable in finally, since every other test in the collection reads
                // the tool root from it.
                Environment.SetEnvironmentVariable("AdvancedInstallerRoot", TestEnv.ToolRoot);
            }
        }
    }
}
