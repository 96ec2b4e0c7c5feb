/*
 * Runs the reference, symbol and publish MSBuild tasks against one real SDK console project.
 * SdkProjectFixture writes the project, which references Newtonsoft.Json and has a file system
 * publish profile named Folder, and builds it once with dotnet build. IClassFixture hands that one
 * instance to every test in SdkProjectTaskTests, so all three tests read the same built output.
 * Each test feeds TestEnv.MSBuild a small project body and reads back the OUT: messages that its
 * Message tasks write.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvInstExtUtils.Tests
{
    /// <summary>
    /// A built console project that uses a NuGet package, shared by the tasks that load or build it.
    /// </summary>
    public class SdkProjectFixture
    {
        public readonly string Dir = TestEnv.NewDir();

        public SdkProjectFixture()
        {
            // The publish profile must sit under Properties/PublishProfiles, because the publish
            // test selects it only by the name Folder.
            Directory.CreateDirectory(Path.Combine(Dir, "App", "Properties", "PublishProfiles"));
            File.WriteAllText(Path.Combine(Dir, "App", "App.csproj"), @"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup><OutputType>Exe</OutputType><TargetFramework>net10.0</TargetFramework></PropertyGroup>
  <ItemGroup><PackageReference Include=""Newtonsoft.Json"" Version=""13.0.3"" /></ItemGroup>
</Project>");
            File.WriteAllText(Path.Combine(Dir, "App", "Program.cs"), "System.Console.WriteLine(Newtonsoft.Json.JsonConvert.SerializeObject(1));");
            // PublishDir is relative to the project and takes the configuration, so a Debug
            // publish lands in Dir/pub/Debug.
            File.WriteAllText(Path.Combine(Dir, "App", "Properties", "PublishProfiles", "Folder.pubxml"),
                "<Project><PropertyGroup><PublishProtocol>FileSystem</PublishProtocol><PublishDir>../pub/$(Configuration)/</PublishDir></PropertyGroup></Project>");
            var build = TestEnv.Run("dotnet", "build App/App.csproj", Dir);
            // The build output is passed as the assertion message, so a failed build shows why.
            Assert.True(build.ExitCode == 0, build.Output);
        }
    }

    public class SdkProjectTaskTests : IClassFixture<SdkProjectFixture>
    {
        private readonly string mDir;

        public SdkProjectTaskTests(SdkProjectFixture aFixture)
        {
            mDir = aFixture.Dir;
        }

        [Fact]
        public void AdvInstRefsDetect_ResolvesNugetFilesAndGoesOnPastABrokenReference()
        {
            // The first reference points to a project that does not exist; the task must log an
            // error for it and still resolve the second one.
            string output = TestEnv.MSBuild(mDir, @"<ItemGroup><PR Include=""Missing/Missing.csproj"" /><PR Include=""App/App.csproj"" /></ItemGroup>
<Target Name=""Build"">
  <AdvInstRefsDetect ProjectsReferences=""@(PR)"" SolutionConfigContents=""unused"" ProjectDir=""$(MSBuildProjectDirectory)/"" AddSymbols=""false"">
    <Output TaskParameter=""References"" ItemName=""R"" />
  </AdvInstRefsDetect>
  <Message Importance=""high"" Text=""OUT:%(R.Identity)|%(R.ProjectFile)|%(R.NuGetPackageId)"" />
</Target>", false);

            Assert.Matches(@"error : .*Missing\.csproj", output);
            var outputs = TestEnv.Outputs(output);
            // Only the NuGet package's dll comes back, tagged with the project file that
            // referenced it and the package id.
            Assert.Equal("Newtonsoft.Json.dll", Path.GetFileName(outputs.Single()[0]));
            Assert.Equal(new[] { "App/App.csproj", "Newtonsoft.Json" }, outputs.Single().Skip(1));
        }

        [Fact]
        public void GetReferencesSymbols_GivesThePdbOfAReferencedProject()
        {
            // Both references come from App.csproj, but only Setup.aiproj is listed in Projects,
            // so only App.dll's symbols are kept.
            string output = TestEnv.MSBuild(mDir, @"<ItemGroup>
  <P Include=""/setup/Setup.aiproj"" />
  <R Include=""App.dll"" ReferenceSourceTarget=""ProjectReference"" ProjectFile=""/setup/Setup.aiproj"" MSBuildSourceProjectFile=""$(MSBuildProjectDirectory)/App/App.csproj"" />
  <R Include=""Other.dll"" ReferenceSourceTarget=""ProjectReference"" ProjectFile=""/other/Other.aiproj"" MSBuildSourceProjectFile=""$(MSBuildProjectDirectory)/App/App.csproj"" />
</ItemGroup>
<Target Name=""Build"">
  <GetReferencesSymbols Projects=""@(P)"" References=""@(R)""><Output TaskParameter=""Symbols"" ItemName=""S"" /></GetReferencesSymbols>
  <Message Importance=""high"" Text=""OUT:%(S.Identity)|%(S.ProjectFile)"" />
</Target>");

            var symbols = TestEnv.Outputs(output).Single();
            Assert.Equal("App.pdb", Path.GetFileName(symbols[0]));
            // The pdb path must point to a real file in the built project's output.
            Assert.True(File.Exists(symbols[0]));
            Assert.Equal("/setup/Setup.aiproj", symbols[1]);
        }

        [Fact]
        public void GetDotNetPublish_PublishesThroughTheNamedProfileOrOnlyMapsInDetection()
        {
            string pub = Path.Combine(mDir, "pub", "Debug");
            string output = TestEnv.MSBuild(mDir, @"<ItemGroup>
  <PR Include=""$(MSBuildProjectDirectory)/App/App.csproj"" Project=""{A}"" Configuration=""Debug"" OutputsToImport=""PrimaryOutput;PublishOutput#Folder"" />
  <TP Include=""/out/App.dll"" Project=""{A}"" />
</ItemGroup>
<Target Name=""Build"">
  <GetDotNetPublish Projects=""@(PR)"" TargetPaths=""@(TP)"" ProjectDir=""$(MSBuildProjectDirectory)"" Detection=""True""><Output TaskParameter=""ProjectOutputs"" ItemName=""D"" /></GetDotNetPublish>
  <Message Importance=""high"" Text=""DETECTED:%(D.Identity)|%(D.OutputGroup)|$([System.IO.Directory]::Exists('" + pub + @"'))"" />
  <GetDotNetPublish Projects=""@(PR)"" TargetPaths=""@(TP)"" ProjectDir=""$(MSBuildProjectDirectory)""><Output TaskParameter=""ProjectOutputs"" ItemName=""O"" /></GetDotNetPublish>
  <Message Importance=""high"" Text=""OUT:%(O.Identity)|%(O.OutputGroup)"" />
</Target>");

            // With Detection true, the target path is only relabelled as PublishOutput and the pub
            // folder does not exist yet, so nothing was published.
            Assert.Contains("DETECTED:/out/App.dll|PublishOutput|False", output);
            var published = TestEnv.Outputs(output);
            // The second run, without Detection, publishes through the profile named after '#' in
            // OutputsToImport, and every output lies in pub/Debug as PublishOutput.
            Assert.All(published, o => Assert.Equal(new[] { pub, "PublishOutput" }, new[] { Path.GetDirectoryName(o[0]), o[1] }));
            Assert.Contains(published, o => Path.GetFileName(o[0]) == "App.dll");
            Assert.Contains(published, o => Path.GetFileName(o[0]) == "Newtonsoft.Json.dll");
            // Symbol files are left out of the outputs even though App.pdb is published beside
            // App.dll.
            Assert.DoesNotContain(published, o => o[0].EndsWith(".pdb"));
            Assert.True(File.Exists(Path.Combine(pub, "App.pdb")));
        }
    }
}
