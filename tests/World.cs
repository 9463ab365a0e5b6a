using System.IO;
using System.Linq;
using SortAndSearchExample;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SortAndSearch.Tests
{
    /// <summary>
    /// Starts each test on a new world: everything of the last one is destroyed (which runs the
    /// plug-in's OnDestroy), then the example host loads the plug-ins again and runs the commands.
    /// </summary>
    internal static class World
    {
        /// <summary>example/world.txt: the crate is open, and with it the Search tab.</summary>
        internal static Host Example(string more = "", bool crate = false, bool torches = false) =>
            Load(File.ReadAllText("world.txt") + "\n" + more, crate, torches);

        internal static Host Load(string script, bool crate = false, bool torches = false)
        {
            foreach (Transform root in Object.FindObjectsOfType<Transform>(true).Where(t => t.parent == null).ToList())
                Object.DestroyImmediate(root.gameObject);
            FrameDriver.ReleaseAll();
            Host host = new Host(crate, torches);
            host.Do(script);
            return host;
        }

        /// <summary>Runs the lines and returns what they printed, one line each.</summary>
        internal static string Do(this Host host, string lines) =>
            string.Join("\n", lines.Split('\n').SelectMany(host.Run));
    }
}
