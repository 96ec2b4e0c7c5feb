/*
 * MSBuild task that points each reference's MSBuildSourceProjectFile metadata at the JoinMeta
 * value of the root project whose FullPath matches, then outputs the same items.
 */
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace Selbedex.AdvInstExtUtils
{
	public class AdvInstSetRefProjectSource: Task
	{
		[Required]
		public ITaskItem[] References { get; set; }

		[Required]
		public ITaskItem[] RootProjects { get; set; }

		[Required]
		public string JoinMeta { get; set; }

		[Output]
		public ITaskItem[] RootedReferences { get; set; }

		public override bool Execute()
		{
			foreach (ITaskItem r in References)
			{
				var projectFile = r.GetMetadata("MSBuildSourceProjectFile");
				// Paths are compared as exact, case-sensitive strings and the first match wins;
				// references without a match keep their original value.
				var p = RootProjects.FirstOrDefault(rp => rp.GetMetadata("FullPath") == projectFile);
				if (p != null)
					r.SetMetadata("MSBuildSourceProjectFile", p.GetMetadata(JoinMeta));
			}

			// Returns the input items themselves, already modified in place.
			RootedReferences = References;
			return true;
		}
	}
}
