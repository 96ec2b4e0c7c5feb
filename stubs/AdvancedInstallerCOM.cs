// Stand-in for the installer tool's COM server: not the real tool. It keeps one project file (.aip) in
// memory, stores what the commands set and reads it back; as the COM server, it writes each change to
// the loaded .aip at once. A build lists the files it would package and writes no package. It never
// grants a licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Selbedex.AdvInstExtUtils.Core.COM
{
    public class AdvancedInstallerCOM : IAdvancedInstallerCOM
    {
        private const string kProjectVersion = "24.2";
        /// <summary>
        /// Seven fixed codes; NewProject rejects any other, while the real tool offers many more
        /// languages.
        /// </summary>
        private static readonly string[] kLanguages = { "en", "de", "fr", "es", "it", "ja", "ro" };
        private static readonly string[] kMsiBuildTypes = { "0", "1", "6" };
        private static readonly string[] kShortcutGroups = { "PrimaryOutput", "PublishOutput" };
        private const string kUwpBuildType = "7";
        private const string kUwpBuildName = "BuildUwpAppX";
        private const string kAllBuilds = "All";

        private readonly bool mSavesEachChange;
        private string mAipFilePath;
        private XElement mDocument;

        /// <summary>
        /// The COM server, whose client calls no save, writes each change to the loaded .aip; the command
        /// line passes false and saves on its Save command.
        /// </summary>
        public AdvancedInstallerCOM(bool aSavesEachChange = true)
        {
            mSavesEachChange = aSavesEachChange;
        }

        private XElement Document
        {
            get { return mDocument ?? throw new InvalidOperationException("No project is loaded."); }
        }

        #region Project

        public void LoadProject(string aAipFilePath)
        {
            XElement document = XElement.Load(aAipFilePath);
            if (document.Name != "DOCUMENT")
            {
                throw new InvalidDataException($"\"{aAipFilePath}\" is not a project file.");
            }

            mDocument = document;
            mAipFilePath = Path.GetFullPath(aAipFilePath);
            if (mSavesEachChange)
            {
                document.Changed += (aSender, aArgs) => Save();
            }
        }

        public void Save()
        {
            Document.Save(mAipFilePath);
        }

        /// <summary>
        /// Writes the new project; the loaded project stays loaded. aProjectType and aLanguage come as
        /// "-type T" and "-lang L", or empty for the defaults.
        /// </summary>
        public void NewProject(string aAipFilePath, string aProjectType, string aLanguage, bool aOverwrite)
        {
            if (File.Exists(aAipFilePath) && !aOverwrite)
            {
                throw new IOException($"\"{aAipFilePath}\" already exists.");
            }

            string language = SwitchValue(aLanguage, "-lang", "en");
            if (!kLanguages.Contains(language))
            {
                throw new ArgumentException($"Unknown language \"{language}\".");
            }

            AdvancedInstallerCOM project = new AdvancedInstallerCOM(false);
            project.mDocument = new XElement("DOCUMENT", new XAttribute("version", kProjectVersion),
                new XAttribute("type", SwitchValue(aProjectType, "-type", "professional")), new XAttribute("lang", language));
            project.mAipFilePath = Path.GetFullPath(aAipFilePath);
            project.SetProperty("ProductName", Path.GetFileNameWithoutExtension(aAipFilePath));
            project.SetProperty("ProductVersion", "1.0.0");
            project.SetProperty("ProductCode", Guid.NewGuid().ToString("B").ToUpperInvariant());
            project.SetProperty("UpgradeCode", Guid.NewGuid().ToString("B").ToUpperInvariant());
            project.AddBuild("DefaultBuild", "0");
            project.Save();
        }

        /// <summary>
        /// Only .appx and .msix packages can be imported, through ImportUwpAppx.
        /// </summary>
        public void NewProjectImport(string aSourceFile, string aAipFilePath, string aProjectType, string aLanguage, bool aOverwrite)
        {
            string extension = Path.GetExtension(aSourceFile).ToLowerInvariant();
            if (extension != ".appx" && extension != ".msix")
            {
                throw new NotSupportedException($"\"{aSourceFile}\" can't be imported: only .appx and .msix packages can.");
            }

            NewProject(aAipFilePath, aProjectType, aLanguage, aOverwrite);
            LoadProject(aAipFilePath);
            ImportUwpAppx(aSourceFile, Path.Combine(Path.GetDirectoryName(mAipFilePath), Path.GetFileNameWithoutExtension(aSourceFile)));
            Save();
        }

        /// <summary>
        /// Extracts the package into aResFolder and makes the project a single UWP build of it.
        /// </summary>
        public void ImportUwpAppx(string aAppxFile, string aResFolder)
        {
            XElement project = Document;
            ZipFile.ExtractToDirectory(aAppxFile, aResFolder, true);
            XElement manifest = XElement.Load(Path.Combine(aResFolder, "AppxManifest.xml"));
            XNamespace ns = manifest.Name.Namespace;
            XElement identity = manifest.Element(ns + "Identity");
            XElement properties = manifest.Element(ns + "Properties");

            SetProperty("ProductName", (string)properties?.Element(ns + "DisplayName"));
            SetProperty("Manufacturer", (string)properties?.Element(ns + "PublisherDisplayName"));
            SetVersion((string)identity?.Attribute("Version"));
            project.Elements("BUILD").Remove();
            AddBuild(kUwpBuildName, kUwpBuildType);
            SetUwpAppxPlaforms(kUwpBuildName, (string)identity?.Attribute("ProcessorArchitecture"));
            GetBuild(kUwpBuildName).SetAttributeValue("Applications",
                string.Join("|", manifest.Descendants(ns + "Application").Select(a => (string)a.Attribute("Executable"))));
        }

        public void SetProjectType(string aProjectType)
        {
            Document.SetAttributeValue("type", aProjectType);
        }

        public string ListLanguages()
        {
            return string.Join(Environment.NewLine, kLanguages);
        }

        /// <summary>
        /// True while the project has a build that makes an MSI package.
        /// </summary>
        public string IsMsiPackage()
        {
            return Document.Elements("BUILD").Any(b => kMsiBuildTypes.Contains(Attr(b, "Type"))).ToString();
        }

        public string GetLicInfo()
        {
            return "No license is registered.";
        }

        public string GetProperty(string aName)
        {
            return Attr(Find("PROPERTY", aName), "Value");
        }

        public void SetProperty(string aName, string aValue)
        {
            GetOrAdd("PROPERTY", aName).SetAttributeValue("Value", aValue ?? string.Empty);
        }

        public void SetVersion(string aVersion)
        {
            SetProperty("ProductVersion", aVersion);
        }

        public string GetIcon()
        {
            return Attr(Document, "icon");
        }

        public void SetIcon(string aIconPath)
        {
            Document.SetAttributeValue("icon", aIconPath);
        }

        /// <summary>
        /// The stand-in edits no dialogs, so a project has none.
        /// </summary>
        public string ListDialogs()
        {
            return string.Empty;
        }

        #endregion Project

        #region Builds

        /// <summary>
        /// A build may exist without a type when its platforms were set before it was added.
        /// </summary>
        public void AddBuild(string aBuildName, string aBuildType)
        {
            if (Find("BUILD", aBuildName)?.Attribute("Type") != null)
            {
                throw new ArgumentException($"The project already has a build \"{aBuildName}\".");
            }

            XElement build = GetOrAdd("BUILD", aBuildName);
            build.SetAttributeValue("Type", aBuildType);
            build.SetAttributeValue("APPDIR", @"[ProgramFilesFolder][Manufacturer]\[ProductName]");
            build.SetAttributeValue("SHORTCUTDIR", @"[ProgramMenuFolder][ProductName]");
        }

        public void DeleteBuild(string aBuildName)
        {
            GetBuild(aBuildName).Remove();
        }

        public string GetAppdir(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "APPDIR");
        }

        public string GetShortcutdir(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "SHORTCUTDIR");
        }

        /// <summary>
        /// The stand-in sets no launch conditions, so these read back empty.
        /// </summary>
        public string ListOsLc(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "OsLc");
        }

        public string ListSoftLc(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "SoftLc");
        }

        /// <summary>
        /// The files of every output group, one a line.
        /// </summary>
        public string GetBuildFiles(string aBuildName)
        {
            GetBuild(aBuildName);
            return string.Join(Environment.NewLine, Document.Elements("OUTPUTGROUP").Elements("FILE").Select(f => f.Value));
        }

        /// <summary>
        /// Sets an APPDIR or SHORTCUTDIR of a build, or of every build for an empty name or "All".
        /// </summary>
        public void SetBuildProperty(string aBuildName, string aName, string aValue)
        {
            foreach (XElement build in GetBuilds(aBuildName))
            {
                build.SetAttributeValue(aName, aValue);
            }
        }

        public void SetUwpAppxPlaforms(string aBuildName, string aPlatforms)
        {
            GetOrAdd("BUILD", aBuildName).SetAttributeValue("Platforms", aPlatforms ?? string.Empty);
        }

        public string ListUwpAppxPlatforms(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "Platforms");
        }

        public string ListUwpAppxApplications(string aBuildName)
        {
            return Attr(GetBuild(aBuildName), "Applications");
        }

        public void SetOutputLocation(string aBuildName, string aPath)
        {
            SetBuildProperty(aBuildName, "OutputLocation", aPath);
        }

        public void SetPackageName(string aBuildName, string aPackageName)
        {
            SetBuildProperty(aBuildName, "PackageName", aPackageName);
        }

        /// <summary>
        /// Lists, for each build of aBuildsList (every build when it is empty or "All"), the files it would
        /// package and the shortcuts to the primary outputs it would create; a missing file is
        /// reported as a warning.
        /// </summary>
        public string Build(string aBuildsList, bool aRebuild)
        {
            List<XElement> builds = (aBuildsList ?? string.Empty).Split(',', ';').SelectMany(b => GetBuilds(b.Trim())).ToList();
            string projectName = Path.GetFileNameWithoutExtension(mAipFilePath);
            StringBuilder report = new StringBuilder();

            foreach (XElement build in builds)
            {
                string location = Attr(build, "OutputLocation");
                location = location.Length > 0 ? location : Path.Combine(Path.GetDirectoryName(mAipFilePath), projectName + "-SetupFiles");
                string package = Attr(build, "PackageName");
                package = package.Length > 0 ? package : projectName + (Attr(build, "Type") == kUwpBuildType ? ".msix" : ".msi");
                report.AppendLine($"{(aRebuild ? "Rebuilding" : "Building")} \"{Attr(build, "Name")}\" into \"{Path.Combine(location, package)}\"");

                foreach (XElement group in Document.Elements("OUTPUTGROUP"))
                {
                    List<string> files = group.Elements("FILE").Select(f => f.Value).ToList();
                    foreach (string file in files)
                    {
                        report.AppendLine(File.Exists(file) ? $"  {Attr(group, "Name")}: {file}" : $"<WARNING>\"{file}\" does not exist.</WARNING>");
                    }

                    string shortcutTarget = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == Attr(group, "ProjectName"));
                    if ((bool)group.Attribute("CreateShortcut") && kShortcutGroups.Contains(Attr(group, "Name")) && shortcutTarget != null)
                    {
                        report.AppendLine($"  Shortcut \"{Attr(group, "ProjectName")}\" in \"{Attr(build, "SHORTCUTDIR")}\" to \"{shortcutTarget}\"");
                    }
                }

                report.AppendLine($"Build \"{Attr(build, "Name")}\" finished.");
            }

            return report.ToString().TrimEnd();
        }

        #endregion Builds

        #region Output groups

        public void AddVsOutputGroup(string aProjectId, string aProjectName, string aOutputGroup, string aOutputs)
        {
            SetOutputGroup(aProjectId, aProjectName, aOutputGroup, aOutputs, false);
        }

        public void UpdateVsOutputGroup(string aProjectId, string aProjectName, string aOutputGroup, string aOutputs)
        {
            SetOutputGroup(aProjectId, aProjectName, aOutputGroup, aOutputs, false);
        }

        /// <summary>
        /// Replaces the group's files with aOutputs, joined by '|'.
        /// </summary>
        public void SetOutputGroup(string aProjectId, string aProjectName, string aOutputGroup, string aOutputs, bool aCreateShortcut)
        {
            RemoveVsOutputGroup(aProjectId, aOutputGroup);
            Document.Add(new XElement("OUTPUTGROUP", new XAttribute("ProjectId", aProjectId), new XAttribute("ProjectName", aProjectName),
                new XAttribute("Name", aOutputGroup), new XAttribute("CreateShortcut", aCreateShortcut),
                aOutputs.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(f => new XElement("FILE", f))));
        }

        public void RemoveVsOutputGroup(string aProjectId, string aOutputGroup)
        {
            ProjectGroups(aProjectId).Where(g => Attr(g, "Name") == aOutputGroup).Remove();
        }

        /// <summary>
        /// Replaces all the project's groups with aOutputs, entries "Group#file|file" joined by ';', and
        /// makes aUwpAppExe the application of the UWP builds when it is given.
        /// </summary>
        public void SyncProjectOutputs(string aProjectId, string aProjectName, string aOutputs, string aUwpAppExe)
        {
            ProjectGroups(aProjectId).Remove();
            foreach (string[] groupFiles in aOutputs.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(e => e.Split('#', 2)))
            {
                SetOutputGroup(aProjectId, aProjectName, groupFiles[0], groupFiles.Length > 1 ? groupFiles[1] : string.Empty, false);
            }

            if (!string.IsNullOrEmpty(aUwpAppExe))
            {
                foreach (XElement build in Document.Elements("BUILD").Where(b => Attr(b, "Type") == kUwpBuildType))
                {
                    build.SetAttributeValue("Applications", aUwpAppExe);
                }
            }
        }

        #endregion Output groups

        #region Helpers

        private static string Attr(XElement aElement, string aName)
        {
            return (string)aElement?.Attribute(aName) ?? string.Empty;
        }

        private static string SwitchValue(string aArgument, string aSwitch, string aDefault)
        {
            string value = (aArgument ?? string.Empty).Trim();
            value = value.StartsWith(aSwitch) ? value.Substring(aSwitch.Length).Trim() : value;
            return value.Length > 0 ? value : aDefault;
        }

        private XElement Find(string aElement, string aName)
        {
            return Document.Elements(aElement).FirstOrDefault(e => Attr(e, "Name") == aName);
        }

        private XElement GetOrAdd(string aElement, string aName)
        {
            XElement element = Find(aElement, aName);
            if (element == null)
            {
                element = new XElement(aElement, new XAttribute("Name", aName));
                Document.Add(element);
            }

            return element;
        }

        private XElement GetBuild(string aBuildName)
        {
            return Find("BUILD", aBuildName) ?? throw new ArgumentException($"The project has no build \"{aBuildName}\".");
        }

        private List<XElement> GetBuilds(string aBuildName)
        {
            return string.IsNullOrEmpty(aBuildName) || aBuildName == kAllBuilds ? Document.Elements("BUILD").ToList() : new List<XElement> { GetBuild(aBuildName) };
        }

        private IEnumerable<XElement> ProjectGroups(string aProjectId)
        {
            return Document.Elements("OUTPUTGROUP").Where(g => string.Equals(Attr(g, "ProjectId"), aProjectId, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        #endregion Helpers
    }
}
