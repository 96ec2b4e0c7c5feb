using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace AdvInstExtUtils.Tests
{
    /// <summary>
    /// Temp folders, the stand-in tool installed once into a temp root, and `dotnet msbuild` runs of
    /// small projects that import the targets file.
    /// </summary>
    public static class TestEnv
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string TargetsFile = Path.Combine(AppContext.BaseDirectory, "AdvInstExtUtils.targets");
        private static readonly Lazy<string> sToolRoot = new Lazy<string>(InstallTool);

        /// <summary>
        /// The stand-in's install root; AIPath finds it through AdvancedInstallerRoot.
        /// </summary>
        public static string ToolRoot => sToolRoot.Value;

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aitest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static (int ExitCode, string Output) Run(string aFile, string aArgs, string aDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(aFile, aArgs) { WorkingDirectory = aDir, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Writes a project that imports the targets file and holds aBody, and builds it; the build must
        /// succeed unless aMustSucceed is false.
        /// </summary>
        public static string MSBuild(string aDir, string aBody, bool aMustSucceed = true)
        {
            string project = Path.Combine(aDir, "driver.proj");
            File.WriteAllText(project, $"<Project><Import Project=\"{TargetsFile}\" />{aBody}</Project>");
            var result = Run("dotnet", $"msbuild -nologo -nodeReuse:false \"{project}\"", aDir);
            Assert.True(!aMustSucceed || result.ExitCode == 0, result.Output);
            return result.Output;
        }

        /// <summary>
        /// The lines a driver printed with the "OUT:" prefix, each split at '|'.
        /// </summary>
        public static List<string[]> Outputs(string aOutput)
        {
            return aOutput.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("OUT:"))
                .Select(l => l.Substring(4).Split('|')).ToList();
        }

        private static string FindRepoRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "install.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }

            return dir;
        }

        private static string InstallTool()
        {
            string root = NewDir();
            var result = Run("bash", $"stubs/install.sh \"{root}\"", RepoRoot);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException(result.Output);
            }

            Environment.SetEnvironmentVariable("AdvancedInstallerRoot", root);
            return root;
        }
    }
}
