using System;
using System.IO;
using System.Reflection;
using Example;
using MachinimaTools;
using UnityEngine;
using Xunit;

// The stand-in engine is one static world: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>A fresh run for each test: the example's stage, the plug-in loaded as BepInEx loads it, in a folder of its own.</summary>
    public abstract class Run : IDisposable
    {
        /// <summary>
        /// Each test gets its own temporary folder, removed in Dispose.
        /// </summary>
        protected readonly string Root = Directory.CreateTempSubdirectory("machinima").FullName;
        protected Stage Stage;
        protected Host Host;

        protected Run() { Start(false); }

        internal Director D => Director.Instance;

        /// <summary>Loads the plug-in again, as a new start of the game would, with its statics as a new process has them.</summary>
        protected void Start(bool client)
        {
            // Clear the loop first so nothing left over from the previous run ticks against reset
            // statics.
            PlayerLoop.Clear();
            // Static fields go back to null, or their default for value types; readonly fields and
            // constants cannot be set, and open generic types have no fields to set.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes())
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.IsInitOnly && !f.IsLiteral && !t.ContainsGenericParameters) f.SetValue(null, null);
            Stage = Stage.Start(Root, client);
            Host = new Host(Stage);
        }

        /// <summary>Runs the example host's commands; gives back what the last one printed.</summary>
        protected string Do(params string[] commands)
        {
            string said = "";
            // Only the last command's output is kept.
            foreach (string c in commands) said = Host.Run(c);
            return said;
        }

        protected string Cfg(string key) =>
            Array.Find(File.ReadAllLines(Path.Combine(Stage.ConfigDir, Plugin.Guid + ".cfg")), l => l.StartsWith(key + " = "));

        public void Dispose()
        {
            PlayerLoop.Clear();
            Directory.Delete(Root, true);
        }
    }
}
