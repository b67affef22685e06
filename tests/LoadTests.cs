/*
 * The plugin is started with console output captured, and the test checks the load line, one
 * setting line in the config file per entry on Cfg, and a plugin-owned Harmony postfix on
 * PlayerCharacterMasterController.Update.
 */
using System.IO;
using System.Text.RegularExpressions;
using HarmonyLib;
using MachinimaTools;
using RoR2;
using Xunit;

namespace Tests
{
    public class LoadTests : Run
    {
        [Fact]
        public void J1_LoadWritesEveryEntryLogsAndPatchesTheMaster()
        {
            var log = new StringWriter();
            // Output goes to a StringWriter only during Start, so the load log can be searched.
            System.Console.SetOut(log);
            Start(false);
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.Contains("[Info   :Machinima Tools] Machinima Tools 1.0.0 loaded. F2 in a run.", log.ToString());
            // Every entry, alone or in the pad's mapping arrays, is a "Key = value" line.
            int entries = 0;
            // An array field adds its length and a single entry adds one, so a field holding three
            // entries counts 3.
            foreach (var f in typeof(MachinimaTools.Cfg).GetFields())
                entries += f.GetValue(null) is System.Array a ? a.Length : f.GetValue(null) is BepInEx.Configuration.ConfigEntryBase ? 1 : 0;
            string[] lines = File.ReadAllLines(Path.Combine(Stage.ConfigDir, "com.gobo.machinimatools.cfg"));
            // The pattern skips section headers and comment lines, neither of which starts with a
            // word character.
            Assert.Equal(entries, System.Array.FindAll(lines, l => Regex.IsMatch(l, @"^\w+ = ")).Length);
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerCharacterMasterController), "Update"));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.Guid);
        }
    }
}
