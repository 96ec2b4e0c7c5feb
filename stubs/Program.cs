// Stand-in for the installer tool's command line (AdvancedInstaller.com): not the real tool. Each command
// runs through AdvancedInstallerCOM; a failure prints its message and exits with 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selbedex.AdvInstExtUtils.Core.COM
{
    public static class Program
    {
        private static readonly string[] kFlags = { "createshortcut", "drop_content", "overwrite" };

        public static int Main(string[] aArgs)
        {
            AdvancedInstallerCOM tool = new AdvancedInstallerCOM(false);
            List<string> values = new List<string>();
            Dictionary<string, string> switches = ParseSwitches(aArgs.Skip(1).ToList(), values);
            try
            {
                switch (aArgs.FirstOrDefault())
                {
                    case "/execute":
                        tool.LoadProject(aArgs[1]);
                        string[] lines = File.ReadAllLines(aArgs[2]);
                        if (lines.FirstOrDefault() != ";aic")
                        {
                            throw new InvalidDataException($"\"{aArgs[2]}\" is not a command file.");
                        }

                        foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0 && !l.StartsWith(";")))
                        {
                            Console.WriteLine(line);
                            Print(Run(tool, Tokenize(line)));
                        }
                        break;
                    case "/edit":
                        tool.LoadProject(aArgs[1]);
                        List<string> command = aArgs.Skip(2).ToList();
                        command[0] = command[0].TrimStart('/');
                        Print(Run(tool, command));
                        tool.Save();
                        break;
                    case "/NewProject":
                        tool.NewProject(aArgs[1], switches.GetValueOrDefault("type"), switches.GetValueOrDefault("lang"), switches.ContainsKey("overwrite"));
                        break;
                    case "/NewProjectImport":
                        tool.NewProjectImport(Get(switches, "source"), Get(switches, "project"), switches.GetValueOrDefault("type"),
                            switches.GetValueOrDefault("lang"), switches.ContainsKey("overwrite"));
                        break;
                    case "/List" when Get(switches, "option") == "langs":
                        Print(tool.ListLanguages());
                        break;
                    // This stub rejects every other first argument, including /build and /rebuild
                    // of a project file, which the real command line accepts; here a build runs
                    // only as a command inside /execute or /edit.
                    default:
                        throw new ArgumentException($"Unknown command line \"{string.Join(" ", aArgs)}\".");
                }

                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Runs one command of a command file, given as its name and arguments; returns its result.
        /// </summary>
        private static string Run(AdvancedInstallerCOM aTool, List<string> aCommand)
        {
            List<string> values = new List<string>();
            Dictionary<string, string> switches = ParseSwitches(aCommand.Skip(1).ToList(), values);
            string build = switches.GetValueOrDefault("buildname");
            switch (aCommand[0])
            {
                case "Save": aTool.Save(); return null;
                case "IsMsiPackage": return aTool.IsMsiPackage();
                case "GetLicInfo": return aTool.GetLicInfo();
                case "GetProperty": return aTool.GetProperty(values[0]);
                case "SetProperty":
                    string[] nameValue = values[0].Split('=', 2);
                    if (build == null)
                    {
                        aTool.SetProperty(nameValue[0], nameValue[1]);
                    }
                    else
                    {
                        aTool.SetBuildProperty(build, nameValue[0], nameValue[1]);
                    }
                    return null;
                case "SetVersion": aTool.SetVersion(values[0]); return null;
                case "GetIcon": return aTool.GetIcon();
                case "SetIcon": aTool.SetIcon(Get(switches, "icon")); return null;
                case "ListDialogs": return aTool.ListDialogs();
                case "SetProjectType": aTool.SetProjectType(Get(switches, "type")); return null;
                case "AddBuild": aTool.AddBuild(Get(switches, "name"), Get(switches, "type")); return null;
                case "DeleteBuild": aTool.DeleteBuild(Get(switches, "name")); return null;
                case "GetAppdir": return aTool.GetAppdir(build);
                case "GetShortcutdir": return aTool.GetShortcutdir(build);
                case "ListOsLc": return aTool.ListOsLc(build);
                case "ListSoftLc": return aTool.ListSoftLc(build);
                case "ListFiles": return aTool.GetBuildFiles(build);
                case "SetUwpAppxPlaforms": aTool.SetUwpAppxPlaforms(build, Get(switches, "platforms")); return null;
                case "ListUwpAppxPlatforms": return aTool.ListUwpAppxPlatforms(build);
                case "ListUwpAppxApplications": return aTool.ListUwpAppxApplications(build);
                case "ImportUwpAppx": aTool.ImportUwpAppx(Get(switches, "file"), Get(switches, "res_folder")); return null;
                case "AddVsOutputGroup":
                case "UpdateVsOutputGroup":
                    aTool.SetOutputGroup(Get(switches, "project_id"), Get(switches, "project_name"), Get(switches, "output_group"),
                        Get(switches, "outputs"), switches.ContainsKey("createshortcut"));
                    return null;
                case "RemVsOutputGroup": aTool.RemoveVsOutputGroup(Get(switches, "project_id"), Get(switches, "output_group")); return null;
                case "SyncProjectOutputs":
                    aTool.SyncProjectOutputs(Get(switches, "project_id"), Get(switches, "project_name"), Get(switches, "outputs"), Get(switches, "uwp_app_exe"));
                    return null;
                case "SetOutputLocation": aTool.SetOutputLocation(build, Get(switches, "path")); return null;
                case "SetPackageName": aTool.SetPackageName(build, values[0]); return null;
                case "build":
                case "rebuild":
                    return aTool.Build(switches.GetValueOrDefault("buildslist"), aCommand[0] == "rebuild");
                default:
                    throw new ArgumentException($"Unknown command \"{aCommand[0]}\".");
            }
        }

        private static void Print(string aResult)
        {
            if (!string.IsNullOrEmpty(aResult))
            {
                Console.WriteLine(aResult);
            }
        }

        private static string Get(Dictionary<string, string> aSwitches, string aName)
        {
            return aSwitches.TryGetValue(aName, out string value) ? value : throw new ArgumentException($"-{aName} is missing.");
        }

        /// <summary>
        /// "-name value" pairs and the flags go to the result; the other words go to aValues.
        /// </summary>
        private static Dictionary<string, string> ParseSwitches(List<string> aWords, List<string> aValues)
        {
            Dictionary<string, string> switches = new Dictionary<string, string>();
            for (int i = 0; i < aWords.Count; i++)
            {
                string name = aWords[i].Substring(Math.Min(1, aWords[i].Length));
                if (!aWords[i].StartsWith("-"))
                {
                    aValues.Add(aWords[i]);
                }
                else
                {
                    switches[name] = kFlags.Contains(name) ? true.ToString() : (i + 1 < aWords.Count ? aWords[++i] : string.Empty);
                }
            }

            return switches;
        }

        /// <summary>
        /// Splits a command line at the spaces outside double quotes, which are dropped.
        /// </summary>
        private static List<string> Tokenize(string aLine)
        {
            List<string> words = new List<string>();
            StringBuilder word = null;
            bool quoted = false;
            foreach (char c in aLine)
            {
                if (c == '"')
                {
                    quoted = !quoted;
                    word = word ?? new StringBuilder();
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                    }
                    word = null;
                }
                else
                {
                    word = (word ?? new StringBuilder()).Append(c);
                }
            }

            if (word != null)
            {
                words.Add(word.ToString());
            }

            return words;
        }
    }
}
