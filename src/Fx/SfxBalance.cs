/*
 * Holds a fixed table of per-clip volume multipliers for the mod's spell sounds and looks one up
 * by clip name. Any name not in the table, and a null name, gets 0.9. The table is static and
 * read-only after it is built, so every lookup returns the same value for the same name.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Volume of each spell sound relative to the played volume. Levels are multipliers on what the cue plays at; clips not listed get 0.9.</summary>
    internal static class SfxBalance
    {
        /// <summary>
        /// The keys are full clip names, including the "sfx_" prefix, and are matched
        /// case-sensitively with the default string comparer. An entry of 1f raises a clip above
        /// the 0.9 that unlisted clips get, so removing it makes that clip quieter. The steady hums
        /// sit lowest, between 0.12 (sfx_mistheart_hum) and 0.43 (sfx_skyfrost_hum). Short one-off
        /// sounds such as casts, hits and shatters mostly sit between 0.7 and 1. Adding a clip here
        /// is the only way to give it a level other than 0.9.
        /// </summary>
        private static readonly Dictionary<string, float> Levels = new Dictionary<string, float>
        {
            { "sfx_amberentomb_cast", 0.82f },
            { "sfx_amberentomb_hit", 0.86f },
            { "sfx_amberentomb_shatter", 1f },
            { "sfx_ambersap_equip", 0.78f },
            { "sfx_barrowlantern_drain", 0.65f },
            { "sfx_barrowlantern_expire", 1f },
            { "sfx_barrowlantern_loop", 0.87f },
            { "sfx_barrowlantern_plant", 0.83f },
            { "sfx_broth_drink", 0.88f },
            { "sfx_burialamber_hum", 0.30f },
            { "sfx_gravewarden_hum", 0.36f },
            { "sfx_wispseeker_cast", 0.88f },
            { "sfx_wispseeker_hit", 0.82f },
            { "sfx_wispseeker_loop", 0.66f },
            { "sfx_wispseeker_split", 0.74f },
            { "sfx_wispwood_equip", 0.92f },
            { "sfx_brambledart_burst", 1f },
            { "sfx_brambledart_cast", 0.95f },
            { "sfx_brambledart_hit", 1f },
            { "sfx_dawnquartz_hum", 0.34f },
            { "sfx_grimoire_cast", 1f },
            { "sfx_grimoire_inscribe", 0.87f },
            { "sfx_hartsbound_cast", 0.91f },
            { "sfx_hartsbound_land", 1f },
            { "sfx_hivecall_cast", 1f },
            { "sfx_hivecall_loop", 0.60f },
            { "sfx_hivecall_sting", 1f },
            { "sfx_staff_equip", 1f },
            { "sfx_tea_drink", 1f },
            { "sfx_wand_equip", 0.93f },
            { "sfx_crystalbastion_block", 0.86f },
            { "sfx_crystalbastion_cast", 0.72f },
            { "sfx_crystalbastion_shatter", 1f },
            { "sfx_crystalbastion_wall", 1f },
            { "sfx_galestep_cast", 0.77f },
            { "sfx_galestep_hit", 0.79f },
            { "sfx_galestep_trail", 1f },
            { "sfx_golemheart_equip", 0.49f },
            { "sfx_packbound_burst", 0.97f },
            { "sfx_packbound_empowered", 0.83f },
            { "sfx_packbound_howl", 0.66f },
            { "sfx_skyfrost_hum", 0.43f },
            { "sfx_skyfrostchowder_drink", 0.90f },
            { "sfx_wolfcall_equip", 0.64f },
            { "sfx_bogblooded_lifesteal", 0.95f },
            { "sfx_bogtide_equip", 0.94f },
            { "sfx_gravetide_cast", 1f },
            { "sfx_gravetide_splash", 1f },
            { "sfx_gravetide_wave", 1f },
            { "sfx_leechfang_equip", 0.86f },
            { "sfx_mirebrew_drink", 0.97f },
            { "sfx_mireglass_hum", 0.33f },
            { "sfx_rotbloom_cleanse", 0.93f },
            { "sfx_rotbloom_loop", 1f },
            { "sfx_rotbloom_plant", 1f },
            { "sfx_rotbloom_pulse", 0.51f },
            { "sfx_rotbloom_wither", 1f },
            { "sfx_siphontether_cast", 0.79f },
            { "sfx_siphontether_loop", 0.59f },
            { "sfx_siphontether_snap", 0.87f },
            { "sfx_kingbrand_blind", 0.81f },
            { "sfx_kingbrand_cast", 0.83f },
            { "sfx_kingbrand_equip", 0.45f },
            { "sfx_kingbrand_flare", 0.86f },
            { "sfx_kingbrand_mark", 0.51f },
            { "sfx_needlevolley_bolt", 0.55f },
            { "sfx_needlevolley_burst", 0.94f },
            { "sfx_needlevolley_cast", 0.84f },
            { "sfx_needlevolley_hit", 0.94f },
            { "sfx_needlevolley_mark", 1f },
            { "sfx_pitchgeyser_burning", 0.69f },
            { "sfx_pitchgeyser_cast", 0.89f },
            { "sfx_pitchgeyser_erupt", 0.79f },
            { "sfx_pitchgeyser_ignite", 1f },
            { "sfx_pitchgeyser_pool", 0.69f },
            { "sfx_squitoneedle_equip", 0.97f },
            { "sfx_sunglass_hum", 0.42f },
            { "sfx_sunsworn_burst", 0.85f },
            { "sfx_suntart_eat", 0.61f },
            { "sfx_clearsight_burst", 0.69f },
            { "sfx_echochitin_equip", 0.92f },
            { "sfx_echopulse_cast", 0.71f },
            { "sfx_echopulse_hit", 0.91f },
            { "sfx_echopulse_mark", 0.22f },
            { "sfx_gravitywell_cast", 0.64f },
            { "sfx_gravitywell_collapse", 0.70f },
            { "sfx_gravitywell_well", 0.18f },
            { "sfx_mistcustard_eat", 0.90f },
            { "sfx_mistheart_hum", 0.12f },
            { "sfx_mistwalk_body", 0.47f },
            { "sfx_mistwalk_cast", 1f },
            { "sfx_mistwalk_end", 1f },
            { "sfx_mistwalk_trail", 0.26f },
            { "sfx_runelantern_equip", 0.96f },
        };

        /// <summary>
        /// For example, Level("sfx_gravitywell_well") returns 0.18. Level("sfx_unknown") and
        /// Level(null) both return 0.9. The null check comes first because Dictionary.TryGetValue
        /// throws on a null key.
        /// </summary>
        public static float Level(string clip)
        {
            float level;
            return clip != null && Levels.TryGetValue(clip, out level) ? level : 0.9f;
        }
    }
}
