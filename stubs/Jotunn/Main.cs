// Stand-in for Jotunn (Jotunn.Main, Jotunn.Logger): the Jotunn plug-in, which hands the managers' content to each new game object it sees.
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.24.3";

        /// <summary>As Jotunn does: each new ObjectDB gets the mods' items in its Awake, ahead of lower-priority postfixes.</summary>
        private void Awake() => new Harmony(ModGuid).Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
            postfix: new HarmonyMethod(typeof(Main), nameof(SyncAll)) { priority = Priority.High });

        private void Update() => SyncAll();

        /// <summary>Registers everything added so far with a ZNetScene, ObjectDB, ZoneSystem or Localization made since the last call.</summary>
        internal static void SyncAll()
        {
            PrefabManager.Instance.Sync();
            ItemManager.Instance.Sync();
            PieceManager.Instance.Sync();
            ZoneManager.Instance.Sync();
            LocalizationManager.Instance.Sync();
        }
    }

    internal static class Logger
    {
        private static readonly ManualLogSource Source = BepInEx.Logging.Logger.CreateLogSource(Main.ModName);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}
