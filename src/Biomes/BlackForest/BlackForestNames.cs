/*
 * Holds the string constants shared by the Black Forest files: config section names used by
 * BlackForestConfig.Bind, and the sound and effect asset names used by BlackForestFx.
 */
using UnityEngine;

namespace TelneNia.Biomes.BlackForest
{
    internal static class BlackForestSections
    {
        /// <summary>
        /// Section names are prefixed with the biome, so the entries group under one heading.
        /// </summary>
        public const string WispwoodWand = "BlackForest.WispwoodWand", AmbersapStaff = "BlackForest.AmbersapStaff", Barrowgrove = "BlackForest.Barrowgrove", Gravewarden = "BlackForest.Gravewarden",
                            WispEyeBroth = "BlackForest.WispEyeBroth";
    }

    internal static class Visuals
    {
        /// <summary>
        /// The Gravewarden visual toggles are bound under this section.
        /// </summary>
        public const string Main = "Visuals";
    }

    /// <summary>
    /// Asset names must match the names of the sounds and effects being loaded exactly, including
    /// case.
    /// </summary>
    internal static class AssetNames
    {
        public const string SfxElderRootSwing = "sfx_staff_elder_root_swing";
        public const string SfxGhostAlerted = "sfx_ghost_alerted";
        public const string SfxEat = "sfx_eat";
        public const string VfxCreatureSoothed = "vfx_creature_soothed";
        public const string VfxHitSparks = "vfx_HitSparks";
        public const string SfxAmberClip = "sfx_amberentomb_hit";
        public const string SfxLanternClip = "sfx_barrowlantern_loop";
        public const string SfxBurialAmberHum = "sfx_burialamber_hum";
        public const string SfxBrothDrink = "sfx_broth_drink";
    }
}
