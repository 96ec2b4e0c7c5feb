/*
 * Runs each MSBuild task on a small project written into a fresh directory and checks the task's
 * outputs. Each test writes its inputs as items, calls one task inside a Build target and prints
 * the resulting items with Message lines that begin with OUT: and separate their fields with '|'.
 * TestEnv.Outputs turns those lines into field lists, so index 0 is the item path and the later
 * indexes follow the order of the metadata in the message. The AdvInst tests also run the tool
 * from TestEnv.ToolRoot and compare the command lines and build report it logs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvInstExtUtils.Tests
{
    /// <summary>
    /// Each task run by `dotnet msbuild` through the targets file on small projects written here.
    /// </summary>
    public class TaskTests
    {
        [Fact]
        public void SolutionReaderTask_GivesConfigurationsAndProjects()
        {
            string dir = TestEnv.NewDir();
            // Two projects and two solution configurations, but each project is mapped in only one
            // of them, so the output must keep each mapping apart.
            File.WriteAllText(Path.Combine(dir, "Two.sln"), @"
Microsoft Visual Studio Solution File, Format Version 12.00
Project(""{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"") = ""App"", ""App\App.csproj"", ""{11111111-1111-1111-1111-111111111111}""
EndProject
Project(""{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"") = ""Lib"", ""Lib\Lib.csproj"", ""{22222222-2222-2222-2222-222222222222}""
EndProject
Global
	GlobalSection(SolutionConfigurationPlatforms) = preSolution
		Debug|Any CPU = Debug|Any CPU
		Release|Any CPU = Release|Any CPU
	EndGlobalSection
	GlobalSection(ProjectConfigurationPlatforms) = postSolution
		{11111111-1111-1111-1111-111111111111}.Debug|Any CPU.ActiveCfg = Debug|Any CPU
		{22222222-2222-2222-2222-222222222222}.Release|Any CPU.ActiveCfg = Release|Any CPU
	EndGlobalSection
EndGlobal
");
            string output = TestEnv.MSBuild(dir, @"<Target Name=""Build"">
  <SolutionReaderTask SolutionFilePath=""$(MSBuildProjectDirectory)/Two.sln""><Output TaskParameter=""SolutionContents"" PropertyName=""C"" /></SolutionReaderTask>
  <Message Importance=""high"" Text=""$(C)"" /></Target>");

            // The solution contents come back as serialized XML, holding configurations as string
            // elements and projects as Guid, Name and Path elements.
            Assert.Contains("<string>Debug|Any CPU</string>", output);
            Assert.Contains("<string>Release|Any CPU</string>", output);
            Assert.Contains("<Guid>{11111111-1111-1111-1111-111111111111}</Guid>", output);
            Assert.Contains("<Name>Lib</Name>", output);
            // Project paths are made absolute against the solution's folder.
            Assert.Contains($"<Path>{Path.Combine(dir, "Lib", "Lib.csproj")}</Path>", output);
            // The mapping is the solution configuration, a ':', then the project's own
            // configuration, where the project platform "Any CPU" is written as "AnyCPU".
            Assert.Contains("<string>Debug|Any CPU:Debug|AnyCPU</string>", output);
        }

        [Fact]
        public void SetOutputFilesProjectInfo_TagsOutputsAndDropsUnknownProjects()
        {
            string dir = TestEnv.NewDir();
            // App.dll matches the App project through its full ProjectFile path, Other.dll names a
            // project not in the list, and the website output already carries a ProjectGuid.
            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <P Include=""App/App.csproj"" Project=""{3A1B6A5E-0000-4000-8000-000000000001}"" Name=""App"" CreateShortcut=""False"" />
  <O Include=""/bin/App.dll"" OutputGroup=""PrimaryOutput"" ProjectFile=""$(MSBuildProjectDirectory)/App/App.csproj"" />
  <O Include=""/bin/Other.dll"" OutputGroup=""PrimaryOutput"" ProjectFile=""Other/Other.csproj"" />
  <O Include=""/site/index.html"" OutputGroup=""WebsiteOutput"" ProjectGuid=""{W}"" />
</ItemGroup>
<Target Name=""Build"">
  <SetOutputFilesProjectInfo OutputFiles=""@(O)"" Projects=""@(P)""><Output TaskParameter=""OutputFiles"" ItemName=""R"" /></SetOutputFilesProjectInfo>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.ProjectGuid)|%(R.ProjectName)|%(R.CreateShortcut)"" />
</Target>");

            var outputs = TestEnv.Outputs(output);
            // The matched output takes the project's Guid in lowercase, its Name and its
            // CreateShortcut flag.
            Assert.Equal(new[] { "/bin/App.dll", "{3a1b6a5e-0000-4000-8000-000000000001}", "App", "False" }, outputs[0]);
            // The website output is kept with its own ProjectGuid and empty name and shortcut,
            // while Other.dll is dropped, which leaves 2 items.
            Assert.Equal(new[] { "/site/index.html", "{W}", "", "" }, outputs[1]);
            Assert.Equal(2, outputs.Count);
        }

        [Fact]
        public void ResolveTargetRelativePath_ResolvesIntoTargetAndProjectFolders()
        {
            string dir = TestEnv.NewDir();
            // Relative outputs are resolved against the folder of the same project's TargetPath
            // item, or against the ProjectFile folder where that metadata is given.
            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <O Include=""/prj/bin/App.dll"" OutputGroup=""TargetPath"" ProjectGuid=""{G}"" />
  <O Include=""App.pdb"" OutputGroup=""SymbolsOutput"" ProjectGuid=""{G}"" />
  <O Include=""doc/App.xml"" OutputGroup=""DocumentationOutput"" ProjectGuid=""{G}"" ProjectFile=""/prj/App.csproj"" />
  <O Include=""/other/Lib.pdb"" OutputGroup=""SymbolsOutput"" ProjectGuid=""{G}"" />
</ItemGroup>
<Target Name=""Build"">
  <ResolveTargetRelativePath Outputs=""@(O)""><Output TaskParameter=""ResolvedOutputs"" ItemName=""R"" /></ResolveTargetRelativePath>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.OutputGroup)"" />
</Target>");

            var outputs = TestEnv.Outputs(output).Select(o => o[0]).ToList();
            // App.pdb goes beside the target into /prj/bin, doc/App.xml goes under /prj, and
            // absolute paths stay as they are.
            Assert.Equal(new[] { "/prj/bin/App.dll", "/prj/bin/App.pdb", "/prj/doc/App.xml", "/other/Lib.pdb" }, outputs);
        }

        [Fact]
        public void AdvInstSetRefProjectSource_RootsTheMatchingReference()
        {
            string dir = TestEnv.NewDir();
            // JoinMeta names the root item's metadata that replaces MSBuildSourceProjectFile on a
            // reference whose source matches the root's identity.
            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <Ref Include=""A.dll"" MSBuildSourceProjectFile=""/src/A/A.csproj"" />
  <Ref Include=""B.dll"" MSBuildSourceProjectFile=""/src/B/B.csproj"" />
  <Root Include=""/src/A/A.csproj"" RootProject=""/root/A.csproj"" />
</ItemGroup>
<Target Name=""Build"">
  <AdvInstSetRefProjectSource References=""@(Ref)"" RootProjects=""@(Root)"" JoinMeta=""RootProject""><Output TaskParameter=""RootedReferences"" ItemName=""R"" /></AdvInstSetRefProjectSource>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.MSBuildSourceProjectFile)"" />
</Target>");

            var outputs = TestEnv.Outputs(output);
            Assert.Equal(new[] { "A.dll", "/root/A.csproj" }, outputs[0]);
            // B.dll has no matching root, so its source project stays unchanged.
            Assert.Equal(new[] { "B.dll", "/src/B/B.csproj" }, outputs[1]);
        }

        [Fact]
        public void GetTargetPathComTlb_GivesTheTlbOfComRegisteredProjectsOnly()
        {
            string dir = TestEnv.NewDir();
            // Com.csproj sets RegisterForComInterop only for Debug, which the target path item
            // below uses; Plain.csproj never sets it.
            File.WriteAllText(Path.Combine(dir, "Com.csproj"), "<Project><PropertyGroup><RegisterForComInterop Condition=\"'$(Configuration)' == 'Debug'\">true</RegisterForComInterop></PropertyGroup></Project>");
            File.WriteAllText(Path.Combine(dir, "Plain.csproj"), "<Project />");
            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <T Include=""/out/Com.dll"" MSBuildSourceProjectFile=""$(MSBuildProjectDirectory)/Com.csproj"" Configuration=""Debug"" Platform=""AnyCPU"" />
  <T Include=""/out/Plain.dll"" MSBuildSourceProjectFile=""$(MSBuildProjectDirectory)/Plain.csproj"" Configuration=""Debug"" Platform=""AnyCPU"" />
  <PR Include=""$(MSBuildProjectDirectory)/Com.csproj"" OutputsToImport=""PrimaryOutput;ComTypeLibraryOutput"" />
  <PR Include=""$(MSBuildProjectDirectory)/Plain.csproj"" OutputsToImport=""PrimaryOutput;ComTypeLibraryOutput"" />
</ItemGroup>
<Target Name=""Build"">
  <GetTargetPathComTlb TargetPathItems=""@(T)"" ProjectReferences=""@(PR)""><Output TaskParameter=""TlbOutputs"" ItemName=""R"" /></GetTargetPathComTlb>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.OutputGroup)"" />
</Target>");

            // Only the COM project yields a type library, at the dll's path with the .tlb
            // extension.
            Assert.Equal(new[] { new[] { "/out/Com.tlb", "ComTypeLibraryOutput" } }, TestEnv.Outputs(output));
        }

        [Fact]
        public void GetWebsiteProjectOutputs_ListsTheWebsiteFolder()
        {
            string dir = TestEnv.NewDir();
            string site = Path.Combine(dir, "site");
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            // Per-configuration Web.Debug.config and Web.Release.config are written so the test
            // can show they are left out.
            foreach (string file in new[] { "index.html", "Web.config", "Web.Debug.config", "Web.Release.config", "bin/Site.dll" })
            {
                File.WriteAllText(Path.Combine(site, file), file);
            }

            string output = TestEnv.MSBuild(dir, @"<ItemGroup><W Include=""site"" Project=""{S}"" Name=""Site"" Configuration=""Debug"" Platform=""AnyCPU"" /></ItemGroup>
<Target Name=""Build"">
  <GetWebsiteProjectOutputs WebsiteRefrences=""@(W)""><Output TaskParameter=""WebOutputs"" ItemName=""R"" /></GetWebsiteProjectOutputs>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.ProjectGuid)|%(R.ProjectName)"" />
</Target>");

            // Sorting is ordinal, so "Web.config" comes before "bin/Site.dll" since 'W' (0x57)
            // sorts below 'b' (0x62).
            var outputs = TestEnv.Outputs(output).OrderBy(o => o[0], StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { Path.Combine(site, "Web.config"), Path.Combine(site, "bin/Site.dll"), Path.Combine(site, "index.html") },
                outputs.Select(o => o[0]));
            Assert.All(outputs, o => Assert.Equal(new[] { "{S}", "Site" }, o.Skip(1)));
            // The task must leave no Detect.proj behind in the website folder.
            Assert.False(File.Exists(Path.Combine(site, "Detect.proj")));
        }

        [Fact]
        public void CSharpUwpDetector_CollectsAndGroupsUwpLibraryOutputs()
        {
            string dir = TestEnv.NewDir();
            string bin = Path.Combine(dir, "Uwp", "bin");
            Directory.CreateDirectory(Path.Combine(bin, "Assets"));
            // The project type GUIDs mark the project as UWP, and the dotted file name checks that
            // the name is taken whole; the Content items and target supply ContentOutput files.
            File.WriteAllText(Path.Combine(dir, "Uwp", "Uwp.Dotted.csproj"), @"<Project>
  <PropertyGroup><ProjectTypeGuids>{A5A43C5B-DE2A-4C0C-9213-0A381AF9435A};{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}</ProjectTypeGuids></PropertyGroup>
  <ItemGroup><Content Include=""logo.txt"" TargetPath=""Assets/logo.txt"" /><Content Include=""readme.txt"" TargetPath=""Assets/readme.txt"" /></ItemGroup>
  <Target Name=""ContentFilesProjectOutputGroup"" Returns=""@(Content->'%(FullPath)')"" />
</Project>");
            File.WriteAllText(Path.Combine(dir, "Uwp", "logo.txt"), "logo");
            File.WriteAllText(Path.Combine(dir, "Uwp", "readme.txt"), "readme");
            File.WriteAllText(Path.Combine(dir, "Plain.csproj"), "<Project />");
            // A .pri file sits in bin, but the expected list has no entry for it.
            foreach (string file in new[] { "Uwp.Dotted.dll", "Uwp.Dotted.pdb", "Dep.dll", "Uwp.Dotted.pri", "Assets/logo.txt" })
            {
                File.WriteAllText(Path.Combine(bin, file), file);
            }

            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <PR Include=""$(MSBuildProjectDirectory)/Uwp/Uwp.Dotted.csproj"" Project=""{U}"" Name=""Uwp"" Configuration=""Debug"" />
  <PR Include=""$(MSBuildProjectDirectory)/Plain.csproj"" Project=""{P}"" Name=""Plain"" Configuration=""Debug"" />
  <TP Include=""$(MSBuildProjectDirectory)/Uwp/bin/Uwp.Dotted.dll"" Project=""{U}"" />
  <TP Include=""$(MSBuildProjectDirectory)/Uwp/bin/Dep.dll"" Project=""{P}"" />
</ItemGroup>
<Target Name=""Build"">
  <CSharpUwpDetector ProjectsReferences=""@(PR)"" TargetPaths=""@(TP)"">
    <Output TaskParameter=""Outputs"" ItemName=""R"" /><Output TaskParameter=""TargetPaths"" ItemName=""T"" />
  </CSharpUwpDetector>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.OutputGroup)|%(R.ProjectGuid)"" />
  <Message Importance=""high"" Text=""OUT:%(T.Identity)|%(T.OutputGroup)|%(T.ProjectGuid)"" />
</Target>");

            string advinst = Path.Combine(bin, "advinst");
            var outputs = TestEnv.Outputs(output).Select(o => string.Join("|", o)).OrderBy(o => o, StringComparer.Ordinal).ToList();
            // Every output is reported under bin/advinst; Dep.dll, though listed as {P}'s target
            // path, comes back as a References output of {U}, and Plain gives nothing.
            Assert.Equal(new[]
            {
                Path.Combine(advinst, "Assets/logo.txt") + "|ContentOutput|{U}",
                Path.Combine(advinst, "Assets/readme.txt") + "|ContentOutput|{U}",
                Path.Combine(advinst, "Dep.dll") + "|References|{U}",
                Path.Combine(advinst, "Uwp.Dotted.dll") + "|PrimaryOutput|{U}",
                Path.Combine(advinst, "Uwp.Dotted.dll") + "|TargetPath|{U}",
                Path.Combine(advinst, "Uwp.Dotted.pdb") + "|SymbolsOutput|{U}",
            }, outputs);
            // No collection failure may be logged for either project.
            Assert.DoesNotContain("Unable to collect", output);
        }

        [Fact]
        public void AdvInst_SendsTheOutputGroupsAndBuildsTheProject()
        {
            string dir = TestEnv.NewDir();
            // Svc has a bin copy and a publish copy of its dll, so the test can show the published
            // one is used.
            foreach (string file in new[] { "App/App.dll", "App/Lib.dll", "Pub/bin/Svc.dll", "Pub/publish/Svc.dll", "Pub/publish/Svc.deps.json" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
                File.WriteAllText(Path.Combine(dir, file), file);
            }

            // A minimal project with one Debug build whose shortcut folder appears in the build
            // report.
            File.WriteAllText(Path.Combine(dir, "Setup.aip"), "<DOCUMENT version=\"24.2\"><BUILD Name=\"Debug\" Type=\"0\" SHORTCUTDIR=\"[ProgramMenuFolder]\" /></DOCUMENT>");
            string output = TestEnv.MSBuild(dir, @"<ItemGroup>
  <O Include=""$(MSBuildProjectDirectory)/App/App.dll"" OutputGroup=""PrimaryOutput"" ProjectGuid=""{A}"" ProjectName=""App"" CreateShortcut=""True"" />
  <O Include=""$(MSBuildProjectDirectory)/App/Lib.dll"" OutputGroup=""References"" ProjectGuid=""{A}"" ProjectName=""App"" CreateShortcut=""True"" />
  <O Include=""$(MSBuildProjectDirectory)/Pub/bin/Svc.dll"" OutputGroup=""TargetPath"" ProjectGuid=""{S}"" ProjectName=""Svc"" CreateShortcut=""False"" />
  <O Include=""$(MSBuildProjectDirectory)/Pub/publish/Svc.dll"" OutputGroup=""PublishOutput"" ProjectGuid=""{S}"" ProjectName=""Svc"" CreateShortcut=""False"" />
  <O Include=""$(MSBuildProjectDirectory)/Pub/publish/Svc.deps.json"" OutputGroup=""PublishOutput"" ProjectGuid=""{S}"" ProjectName=""Svc"" CreateShortcut=""False"" />
</ItemGroup>
<Target Name=""Build"">
  <AdvInst Project=""Setup.aip"" Configuration=""Debug"" OutputGroups=""@(O)"" OutputDir=""$(MSBuildProjectDirectory)/out"" PackageName=""Setup.msi"" AdvinstRoot=""" + TestEnv.ToolRoot + @""" />
</Target>");

            string app = Path.Combine(dir, "App"), pub = Path.Combine(dir, "Pub", "publish");
            // For Svc, the TargetPath group first removes PrimaryOutput and then sets it to the
            // published dll; files of one group are joined with '|', and CreateShortcut True adds
            // -createshortcut.
            string[] expected =
            {
                $"UpdateVsOutputGroup -project_id \"{{A}}\" -project_name \"App\" -output_group \"PrimaryOutput\" -outputs \"{app}/App.dll\" -createshortcut",
                $"UpdateVsOutputGroup -project_id \"{{A}}\" -project_name \"App\" -output_group \"References\" -outputs \"{app}/Lib.dll\" -createshortcut",
                "RemVsOutputGroup -project_id \"{S}\" -output_group \"PrimaryOutput\"",
                $"UpdateVsOutputGroup -project_id \"{{S}}\" -project_name \"Svc\" -output_group \"PrimaryOutput\" -outputs \"{pub}/Svc.dll\"",
                $"UpdateVsOutputGroup -project_id \"{{S}}\" -project_name \"Svc\" -output_group \"PublishOutput\" -outputs \"{pub}/Svc.dll|{pub}/Svc.deps.json\"",
                $"SetOutputLocation -buildname \"Debug\" -path \"{dir}/out\"",
                "SetPackageName \"Setup.msi\" -buildname \"Debug\"",
                "build -buildslist \"Debug\" -drop_content",
                $"Building \"Debug\" into \"{dir}/out/Setup.msi\"",
                $"  PrimaryOutput: {app}/App.dll",
                $"  Shortcut \"App\" in \"[ProgramMenuFolder]\" to \"{app}/App.dll\"",
                $"  References: {app}/Lib.dll",
                $"  PrimaryOutput: {pub}/Svc.dll",
                $"  PublishOutput: {pub}/Svc.dll",
                $"  PublishOutput: {pub}/Svc.deps.json",
                "Build \"Debug\" finished.",
            };
            // Lines before the first UpdateVsOutputGroup are skipped; the "[ADV_INST] " prefix and
            // two leading characters are cut from each line before comparing.
            Assert.Equal(expected, output.Split('\n').Select(l => l.TrimEnd('\r')).SkipWhile(l => !l.Contains("UpdateVsOutputGroup"))
                .Select(l => l.Replace("[ADV_INST] ", "").Substring(2)).Take(expected.Length));
        }

        [Fact]
        public void AdvInst_FailsOnAMissingOutputWithoutTheToolAndLogsTheToolsFailure()
        {
            string dir = TestEnv.NewDir();
            // The file's root is not a project document, so any tool call on it fails.
            File.WriteAllText(Path.Combine(dir, "NotAProject.aip"), "<NOTAPROJECT />");
            string output = TestEnv.MSBuild(dir, @"<Target Name=""Build"">
  <AdvInst Project=""NotAProject.aip"" OutputGroups=""missing.dll"" AdvinstRoot=""" + TestEnv.ToolRoot + @""" ContinueOnError=""true"" />
  <AdvInst Project=""NotAProject.aip"" AdvinstRoot=""" + TestEnv.ToolRoot + @""" />
</Target>", false);

            Assert.Contains("warning : [ADV_INST] \"missing.dll\" does not exist.", output);
            // Exactly one line reports the tool path, which fits the first task stopping before it
            // runs the tool.
            Assert.Single(output.Split('\n'), l => l.Contains("Advinst exe path"));
            // The second task has no output groups or configuration, so it sends only "build
            // -drop_content", and the tool's return code 1 is logged as an error.
            Assert.Matches("error : AiCommandLineException: Invalid process execution .*AdvancedInstaller.com\" - Aip File .*NotAProject.aip\" Arguments/Commands \"build -drop_content\" Return code \"1\"", output);
        }
    }
}
