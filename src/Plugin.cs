/*
 * Entry point: it binds logging and config first, then builds one hidden carrier object holding
 * the Director, Overlay and Menu components, and finally applies every Harmony patch in this
 * assembly.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// Machinima camera tools for Risk of Rain 2.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("Risk of Rain 2.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance ID used in Awake.
        /// </summary>
        public const string Guid = "com.gobo.machinimatools";
        public const string Name = "Machinima Tools";
        public const string Version = "1.0.0";

        private void Awake()
        {
            Log.Init(Logger);
            Cfg.Bind(Config);

            GameObject carrier = new GameObject("MachinimaTools.Director");
            carrier.transform.SetParent(gameObject.transform);
            // Hidden and never saved, and parented under the plugin's own object.
            carrier.hideFlags = HideFlags.HideAndDontSave;
            carrier.AddComponent<Director>();
            carrier.AddComponent<Overlay>();
            carrier.AddComponent<Menu>();

            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);

            Log.Info($"{Name} {Version} loaded. {Cfg.KeyToggleFreeCam.Value} in a run.");
        }
    }
}
