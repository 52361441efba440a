// Stand-in for Jotunn (Jotunn.Managers): registers a mod's prefabs, items, pieces, vegetation, commands and texts with the game stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    /// <summary>
    /// Each manager is a lazily created singleton that keeps what a mod adds and registers it at
    /// once when the matching game object already exists. Its Sync re-registers the whole list once
    /// per new ZNetScene, ObjectDB, ZoneSystem or Localization, noticed by reference comparison
    /// with the last instance seen. Main calls Sync on every frame and after each ObjectDB Awake.
    /// Items, pieces and vegetation also pass their prefab to PrefabManager, so ZNetScene receives
    /// them through the same path.
    /// </summary>
    public class PrefabManager
    {
        private static PrefabManager _instance;
        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised once ObjectDB and ZNetScene hold the game's prefabs (the host calls <see cref="InvokeOnVanillaPrefabsAvailable"/>).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> Prefabs = new();
        private GameObject _container;
        private ZNetScene _scene;

        /// <summary>The inactive holder of every clone, so their Awake does not run.</summary>
        internal GameObject Container
        {
            get
            {
                if (_container != null) return _container;
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                Object.DontDestroyOnLoad(_container);
                return _container;
            }
        }

        public static void InvokeOnVanillaPrefabsAvailable()
        {
            Main.SyncAll();
            OnVanillaPrefabsAvailable?.Invoke();
            Main.SyncAll();
        }

        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var go = new GameObject(name);
            go.transform.SetParent(Container.transform, false);
            if (addZNetView) go.AddComponent<ZNetView>().m_persistent = true;
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }

        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject prefab = GetPrefab(baseName);
            if (prefab == null) { Logger.LogWarning("Failed to clone " + baseName + ": prefab not found"); return null; }
            return CreateClonedPrefab(name, prefab);
        }

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(name)) return null;
            GameObject clone = Object.Instantiate(prefab, Container.transform);
            clone.name = name;
            return clone;
        }

        /// <summary>Keeps the prefab and registers it with ZNetScene, now or once the scene is there.</summary>
        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null) { Logger.LogError("Cannot add a null prefab"); return; }
            if (Prefabs.TryGetValue(prefab.name, out GameObject old))
            {
                if (old != prefab) Logger.LogWarning("Prefab " + prefab.name + " already exists");
                return;
            }
            Prefabs[prefab.name] = prefab;
            Register(ZNetScene.instance, prefab);
        }

        /// <summary>A prefab of this mod or any other, else the game's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out GameObject go) && go != null) return go;
            return Cache.GetPrefab<GameObject>(name);
        }

        internal void Sync()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || ReferenceEquals(scene, _scene)) return;
            _scene = scene;
            foreach (GameObject go in Prefabs.Values) Register(scene, go);
        }

        private static void Register(ZNetScene scene, GameObject prefab)
        {
            if (scene == null || prefab == null) return;
            var named = (Dictionary<int, GameObject>)typeof(ZNetScene)
                .GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(scene);
            int hash = prefab.name.GetStableHashCode();
            if (named.TryGetValue(hash, out GameObject there) && there != null && there != prefab)
            {
                Logger.LogWarning("ZNetScene already has a prefab named " + prefab.name);
                return;
            }
            if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
            named[hash] = prefab;
        }

        /// <summary>Finds loaded objects by name: ZNetScene's prefabs, ObjectDB's items, then every object of the type.</summary>
        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : Object
            {
                if (string.IsNullOrEmpty(name)) return null;
                if (ZNetScene.instance != null)
                    foreach (GameObject go in ZNetScene.instance.m_prefabs)
                        if (go != null && go.name == name && Pick<T>(go) is T hit) return hit;
                if (ObjectDB.instance != null)
                {
                    foreach (GameObject go in ObjectDB.instance.m_items)
                        if (go != null && go.name == name && Pick<T>(go) is T hit) return hit;
                    if (typeof(StatusEffect).IsAssignableFrom(typeof(T)))
                        foreach (StatusEffect se in ObjectDB.instance.m_StatusEffects)
                            if (se != null && se.name == name && se is T hit) return hit;
                }
                return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(o => o != null && o.name == name);
            }

            private static Object Pick<T>(GameObject go) where T : Object =>
                typeof(T) == typeof(GameObject) ? go : typeof(Component).IsAssignableFrom(typeof(T)) ? go.GetComponent(typeof(T)) : null;
        }
    }

    public class ItemManager
    {
        private static ItemManager _instance;
        public static ItemManager Instance => _instance ??= new ItemManager();

        internal readonly List<CustomItem> Items = new();
        internal readonly List<CustomStatusEffect> StatusEffects = new();
        private ObjectDB _db;

        /// <summary>Adds the item prefab to ObjectDB and ZNetScene and its recipe to ObjectDB, now and on every new ObjectDB.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null) { Logger.LogError("Custom item " + customItem + " has no ItemDrop prefab"); return false; }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) { Logger.LogWarning("Custom item " + customItem + " already added"); return false; }
            Items.Add(customItem);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            if (ObjectDB.instance != null) { Register(ObjectDB.instance, customItem); ObjectDB.instance.UpdateRegisters(); }
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null) { Logger.LogError("Custom status effect without effect"); return false; }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name)) { Logger.LogWarning("Status effect " + customStatusEffect + " already added"); return false; }
            StatusEffects.Add(customStatusEffect);
            if (ObjectDB.instance != null) Register(ObjectDB.instance, customStatusEffect.StatusEffect);
            return true;
        }

        internal void Sync()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ReferenceEquals(db, _db)) return;
            _db = db;
            foreach (CustomItem item in Items) Register(db, item);
            foreach (CustomStatusEffect se in StatusEffects) Register(db, se.StatusEffect);
            db.UpdateRegisters();
        }

        private static void Register(ObjectDB db, CustomItem item)
        {
            if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            if (item.Recipe?.Recipe == null) return;
            item.Recipe.Resolve();
            if (!db.m_recipes.Contains(item.Recipe.Recipe)) db.m_recipes.Add(item.Recipe.Recipe);
        }

        private static void Register(ObjectDB db, StatusEffect se)
        {
            if (!db.m_StatusEffects.Contains(se)) db.m_StatusEffects.Add(se);
        }
    }

    public class PieceManager
    {
        private static PieceManager _instance;
        public static PieceManager Instance => _instance ??= new PieceManager();

        internal readonly List<CustomPiece> Pieces = new();
        private ObjectDB _db;

        /// <summary>Adds the piece to its piece table and ZNetScene. A piece without an icon is refused.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null) { Logger.LogError("Custom piece " + customPiece + " has no Piece prefab"); return false; }
            if (customPiece.Piece.m_icon == null) { Logger.LogError("Custom piece " + customPiece + " has no icon"); return false; }
            if (string.IsNullOrEmpty(customPiece.PieceTable)) { Logger.LogError("Custom piece " + customPiece + " has no piece table"); return false; }
            if (Pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name)) { Logger.LogWarning("Custom piece " + customPiece + " already added"); return false; }
            Pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            if (ObjectDB.instance != null) Register(customPiece);
            return true;
        }

        /// <summary>The piece table prefab of that name, or the table a tool item builds from.</summary>
        public PieceTable GetPieceTable(string name)
        {
            PieceTable table = PrefabManager.Instance.GetPrefab(name)?.GetComponent<PieceTable>();
            if (table != null || ObjectDB.instance == null) return table;
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                PieceTable t = item != null ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (t != null && t.name == name) return t;
            }
            return null;
        }

        internal void Sync()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || ReferenceEquals(db, _db)) return;
            _db = db;
            foreach (CustomPiece p in Pieces) Register(p);
        }

        private void Register(CustomPiece piece)
        {
            piece.Resolve();
            PieceTable table = GetPieceTable(piece.PieceTable);
            if (table == null) { Logger.LogWarning("Piece table " + piece.PieceTable + " of " + piece + " not found"); return; }
            if (!table.m_pieces.Contains(piece.PiecePrefab)) table.m_pieces.Add(piece.PiecePrefab);
        }
    }

    public class ZoneManager
    {
        private static ZoneManager _instance;
        public static ZoneManager Instance => _instance ??= new ZoneManager();

        internal readonly List<CustomVegetation> Vegetations = new();
        private ZoneSystem _zones;

        /// <summary>Adds the vegetation to ZoneSystem's table, so new zones of its biome get it.</summary>
        public bool AddCustomVegetation(CustomVegetation customVegetation)
        {
            if (customVegetation?.Prefab == null) { Logger.LogError("Custom vegetation without prefab"); return false; }
            if (Vegetations.Any(v => v.Name == customVegetation.Name)) { Logger.LogWarning("Vegetation " + customVegetation.Name + " already added"); return false; }
            Vegetations.Add(customVegetation);
            if (!PrefabManager.Instance.Prefabs.ContainsKey(customVegetation.Name)) PrefabManager.Instance.AddPrefab(customVegetation.Prefab);
            if (ZoneSystem.instance != null) Register(ZoneSystem.instance, customVegetation);
            return true;
        }

        internal void Sync()
        {
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null || ReferenceEquals(zs, _zones)) return;
            _zones = zs;
            foreach (CustomVegetation v in Vegetations) Register(zs, v);
        }

        private static void Register(ZoneSystem zs, CustomVegetation v)
        {
            if (!zs.m_vegetation.Contains(v.Vegetation)) zs.m_vegetation.Add(v.Vegetation);
        }
    }

    public class CommandManager
    {
        private static CommandManager _instance;
        public static CommandManager Instance => _instance ??= new CommandManager();

        internal readonly List<ConsoleCommand> Commands = new();

        /// <summary>Registers the command in the game's console table, so a typed line runs it with the words after its name.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name)) { Logger.LogError("Console command without name"); return; }
            if (Commands.Any(c => string.Equals(c.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))) { Logger.LogWarning("Console command " + cmd.Name + " already added"); return; }
            Commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret, false, () => cmd.CommandOptionList());
        }
    }

    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        public static LocalizationManager Instance => _instance ??= new LocalizationManager();

        internal readonly List<CustomLocalization> Localizations = new();
        private readonly Dictionary<Assembly, CustomLocalization> _byMod = new();
        private Localization _loc;

        /// <summary>The calling mod's own localization, made and added on first use.</summary>
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!_byMod.TryGetValue(mod, out CustomLocalization loc))
            {
                _byMod[mod] = loc = new CustomLocalization();
                AddLocalization(loc);
            }
            return loc;
        }

        public void AddLocalization(CustomLocalization customLocalization)
        {
            if (customLocalization == null || Localizations.Contains(customLocalization)) return;
            Localizations.Add(customLocalization);
            Feed(customLocalization);
        }

        /// <summary>Hands the game its current language's words, English first so untranslated keys still read.</summary>
        internal void Feed(CustomLocalization loc)
        {
            Localization game = Localization.instance;
            if (game == null || !Localizations.Contains(loc)) return;
            string lang = game.GetSelectedLanguage();
            foreach (string l in new[] { "English", lang }.Distinct())
                if (loc.Map.TryGetValue(l, out var words))
                    foreach (var kv in words) game.AddWord(kv.Key, kv.Value);
        }

        internal void Sync()
        {
            Localization game = Localization.instance;
            if (game == null || ReferenceEquals(game, _loc)) return;
            _loc = game;
            foreach (CustomLocalization l in Localizations) Feed(l);
        }
    }

    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
        public HashSet<ConfigFile> ConfigFiles { get; set; }
    }

    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;
        public static SynchronizationManager Instance => _instance ??= new SynchronizationManager();

        /// <summary>Raised when the server's admin-only settings have arrived.</summary>
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Raises <see cref="OnConfigurationSynchronized"/> for the config files of every loaded plug-in.</summary>
        public static void InvokeOnConfigurationSynchronized(bool initial)
        {
            var files = new HashSet<ConfigFile>(BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null).Select(p => p.Instance.Config));
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial, ConfigFiles = files });
        }
    }
}
