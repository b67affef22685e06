using System.IO;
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
            System.Console.SetOut(log);
            Start(false);
            System.Console.SetOut(new StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
            Assert.Contains("[Info   :Machinima Tools] Machinima Tools 1.0.0 loaded. F2 in a run.", log.ToString());
            string cfg = File.ReadAllText(Path.Combine(Stage.ConfigDir, "com.gobo.machinimatools.cfg"));
            foreach (var f in typeof(MachinimaTools.Cfg).GetFields())
                if (f.GetValue(null) is BepInEx.Configuration.ConfigEntryBase e) Assert.Contains($"\n{e.Definition.Key} = ", cfg);
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerCharacterMasterController), "Update"));
            Assert.Contains(patches.Postfixes, p => p.owner == Plugin.Guid);
        }
    }
}
