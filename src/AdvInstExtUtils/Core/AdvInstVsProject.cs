using System;
using System.Collections.Generic;

namespace Selbedex.AdvInstExtUtils.Core
{
    /// <summary>
    /// A VS project and the output groups it brings to the AIP
    /// </summary>
    public class AdvInstVsProject
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public List<OutputGroup> Groups { get; set; }

        public AdvInstVsProject()
        {
            Groups = new List<OutputGroup>();
        }
    }
}
