// Stand-in for BepInEx (BepInEx, BepInEx.Bootstrap): plug-in attributes, paths, base class and the loader.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        /// <summary>
        /// Only a GUID and flags exist here. The library also has a constructor taking a minimum
        /// version, which its loader enforces; this loader ignores versions.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>Folders under the game root; the host sets the root with <see cref="SetRoot"/>.</summary>
    public static class Paths
    {
        /// <summary>
        /// The root starts as the working directory. The library takes the root from the game
        /// executable's folder and has no SetRoot.
        /// </summary>
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>True once the host has set the root; the log file is written only then.</summary>
        internal static bool RootSet { get; private set; }

        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            RootSet = true;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = Bootstrap.Chainloader.MetadataOf(GetType())
                ?? throw new InvalidOperationException("Plugin type " + GetType() + " has no BepInPlugin attribute");
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo known) && known.Instance == null
                ? known
                : new PluginInfo { Metadata = meta, Dependencies = Bootstrap.Chainloader.DependenciesOf(GetType()), Location = GetType().Assembly.Location };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        internal static BepInPlugin MetadataOf(Type t) => t.GetCustomAttribute<BepInPlugin>(false);
        internal static IEnumerable<BepInDependency> DependenciesOf(Type t) => t.GetCustomAttributes<BepInDependency>(true).ToList();

        /// <summary>
        /// Loads every dll of the folder (and its subfolders), plus the plug-ins the stand-ins bring themselves
        /// (Jotunn), and starts each [BepInPlugin] class on a GameObject of its own, dependencies first.
        /// A plug-in whose hard dependency is missing is skipped with an error.
        /// </summary>
        public static void LoadPlugins(string folder)
        {
            var types = new List<(Type type, string location)>();
            foreach (Type t in typeof(Chainloader).Assembly.GetTypes().Where(IsPlugin)) types.Add((t, t.Assembly.Location));
            if (Directory.Exists(folder))
                foreach (string dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    Assembly asm;
                    try { asm = LoadOnce(dll); }
                    catch (Exception e) { Logger.Source.LogWarning("Skipping " + dll + ": " + e.Message); continue; }
                    Type[] found;
                    try { found = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { found = e.Types.Where(x => x != null).ToArray(); }
                    foreach (Type t in found.Where(IsPlugin)) if (!types.Any(x => x.type == t)) types.Add((t, dll));
                }

            var byGuid = new Dictionary<string, (Type type, string location)>();
            foreach (var p in types)
            {
                string guid = MetadataOf(p.type).GUID;
                // The first plug-in found with a given GUID is kept here, whereas the library's
                // loader keeps the highest version among duplicates.
                if (PluginInfos.ContainsKey(guid) || byGuid.ContainsKey(guid)) { Logger.Source.LogWarning("Skipping duplicate plugin " + guid); continue; }
                byGuid[guid] = p;
            }
            Logger.Source.LogMessage(byGuid.Count + " plugins to load");

            var done = new HashSet<string>(PluginInfos.Keys);
            void Load(string guid, HashSet<string> visiting)
            {
                if (done.Contains(guid) || !visiting.Add(guid)) return;
                var (type, location) = byGuid[guid];
                BepInPlugin meta = MetadataOf(type);
                var deps = DependenciesOf(type).ToList();
                foreach (BepInDependency d in deps) if (byGuid.ContainsKey(d.DependencyGUID)) Load(d.DependencyGUID, visiting);
                done.Add(guid);
                BepInDependency missing = deps.FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null) { Logger.Source.LogError("Could not load [" + meta.Name + "] because it has a missing dependency: " + missing.DependencyGUID); return; }
                Logger.Source.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var info = new PluginInfo { Metadata = meta, Dependencies = deps, Location = location };
                PluginInfos[guid] = info;
                try
                {
                    // Each plug-in gets its own GameObject here, while the library adds every
                    // plug-in component to one shared manager GameObject.
                    var go = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    info.Instance = (BaseUnityPlugin)go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Logger.Source.LogError("Error loading [" + meta.Name + "]: " + e);
                }
            }
            foreach (string guid in byGuid.Keys.ToList()) Load(guid, new HashSet<string>());
            Logger.Source.LogMessage("Chainloader startup complete");
        }

        private static bool IsPlugin(Type t) => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && MetadataOf(t) != null;

        /// <summary>An assembly already in the process (Stubs, Harmony, the host's references) is reused, not loaded twice.</summary>
        private static Assembly LoadOnce(string dll)
        {
            string name = AssemblyName.GetAssemblyName(dll).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll);
        }
    }
}
