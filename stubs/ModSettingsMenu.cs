// Stand-in for the ModSettingsMenu mod's ModConfigGUI, which the plug-in finds by name: it caches, per .cfg path,
// the "# Acceptable values:" lists that its dropdowns show.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

public class ModConfigGUI
{
    private static Dictionary<string, List<string[]>> _cachedOptions = new Dictionary<string, List<string[]>>();

    /// <summary>Reads the lists of each .cfg in the config folder that is not cached yet.</summary>
    public static void RefreshMods()
    {
        foreach (string path in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
        {
            if (_cachedOptions.ContainsKey(path)) continue;
            List<string[]> options = new List<string[]>();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.StartsWith("# Acceptable values: "))
                {
                    options.Add(line.Substring(21).Split(new[] { ", " }, StringSplitOptions.None));
                }
            }
            _cachedOptions[path] = options;
        }
    }
}
