// Stand-in for Jotunn (Jotunn.Utils): the network attributes and asset bundle loading.
using System;
using System.IO;
using UnityEngine;

namespace Jotunn.Utils
{
    /// <summary>
    /// Nothing here checks peers' mods or versions, unlike Jotunn, whose connection handshake reads
    /// these attributes; here they only hold their values.
    /// </summary>
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    public enum AdminOnlyStrictness { IfOnServer, Always }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; set; }
        public VersionStrictness EnforceSameVersion { get; set; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SynchronizationModeAttribute : Attribute
    {
        public AdminOnlyStrictness EnforceAdminOnly { get; set; }
        public SynchronizationModeAttribute(AdminOnlyStrictness enforceAdminOnly) { EnforceAdminOnly = enforceAdminOnly; }
    }

    public static class AssetUtils
    {
        /// <summary>The bundle in the file, or null (logged) when it cannot be read.</summary>
        public static AssetBundle LoadAssetBundle(string bundlePath)
        {
            if (!File.Exists(bundlePath)) { Logger.LogError("Asset bundle " + bundlePath + " not found"); return null; }
            AssetBundle bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null) Logger.LogError("Could not load asset bundle " + bundlePath);
            return bundle;
        }
    }
}
