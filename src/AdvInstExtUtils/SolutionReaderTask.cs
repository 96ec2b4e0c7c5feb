/*
 * An MSBuild task that parses a solution file and returns its configurations and projects as
 * indented XML in SolutionContents. Execute flattens the parsed solution into SolutionInfo and
 * ProjectInfo objects, keeping the solution's project order, and serializes them with
 * XmlSerializer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Build;
using Microsoft.Build.Evaluation;
using Microsoft.Build.Execution;
using Microsoft.Build.Construction;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.Build.Logging;

namespace Selbedex.AdvInstExtUtils
{
    public class SolutionReaderTask : Task
    {
        [Required]
        public string SolutionFilePath { get; set; }
        [Output]
        public string SolutionContents { get; set; }

        public override bool Execute()
        {
            SolutionFile solution = SolutionFile.Parse(SolutionFilePath);
            SolutionInfo solutionInfo = new SolutionInfo()
            {
                Configurations = solution.SolutionConfigurations.Select(sc => sc.FullName).ToList()
            };

            foreach(var project in solution.ProjectsInOrder)
            {
                // Each configuration entry joins the solution configuration key and the project
                // configuration's full name with a colon, for example Debug|Any CPU:Debug|AnyCPU.
                var projectInfo = new ProjectInfo()
                {
                    Guid = project.ProjectGuid,
                    Name = project.ProjectName,
                    Path = project.AbsolutePath,
                    Configurations = project.ProjectConfigurations.Select(pc => pc.Key + ":" + pc.Value.FullName).ToList()
                };

                solutionInfo.Projects.Add(projectInfo);
            }

            using (StringWriter sw = new StringWriter())
            {
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops the serializer from adding
                // its default xsi and xsd namespace declarations.
                namespaces.Add(string.Empty, string.Empty);
                XmlWriterSettings xws = new XmlWriterSettings() { Indent = true, OmitXmlDeclaration = true, Encoding = Encoding.UTF8 };
                XmlSerializer xs = new XmlSerializer(typeof(SolutionInfo));
                using (XmlWriter xw = XmlWriter.Create(sw, xws))
                {
                    xs.Serialize(xw, solutionInfo, namespaces);
                    SolutionContents = sw.ToString();
                }
            }

            // Always reports success; a parse or serialization failure leaves as an exception
            // instead of a false result.
            return true;
        }

        public class SolutionInfo
        {
            /// <summary>
            /// XmlSerializer needs a public parameterless constructor on each type it serializes.
            /// </summary>
            public SolutionInfo() { }

            public List<string> Configurations { get; set; }

            /// <summary>
            /// Starts as an empty list so Execute can add projects without a null check.
            /// </summary>
            public List<ProjectInfo> Projects { get; set; } = new List<ProjectInfo>();
        }

        public class ProjectInfo
        {
            public ProjectInfo() { }

            public string Guid { get; set; }

            public string Name { get; set; }

            public string Path { get; set; }

            public string Kind { get; set; }

            public List<string> Configurations { get; set; }
        }
    }
}
