/*
 * Holds one project's id, name and output files keyed by group name; shortcut creation starts
 * enabled.
 */
using System.Collections.Generic;

public class VsProjInfo
{
    public string Id { get; set; }
    public string Name { get; set; }
    public bool CreateShortcut { get; set; }
    public Dictionary<string, IEnumerable<string>> Groups { get; set; }

    public VsProjInfo()
    {
        CreateShortcut = true;
        Groups = new Dictionary<string, IEnumerable<string>>();
    }
}
