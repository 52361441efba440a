/*
 * Spawns a test copy of every spell effect listed in Groups in rows in front of the local player
 * and builds one report of the material and shader each renderer ends up with. Run goes through
 * the groups in order, optionally filtered by a biome prefix, and works out a slot for each key.
 * It builds the effect with SpellFx.BuildLocal under a throwaway holder and destroys that holder
 * after eight seconds. Keys with no bundled "vfx_" prefab are reported and skipped; the report
 * goes to the log and a short notice goes to the console.
 */
using System;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace TelneNia.Fx
{
    /// <summary>Client-side look test: /magic_fxtest [biome] spawns every spell effect in front of you for eight seconds, one biome per row, with no cooldown or resources, and logs the shader each renderer resolves to.</summary>
    internal class FxTestCommand : ConsoleCommand
    {
        /// <summary>
        /// Each group shown becomes one row, in array order, and the order of Keys sets each
        /// effect's left-to-right place in the row.
        /// </summary>
        private static readonly Group[] Groups = {
            new Group { Biome = "meadows", Keys = new[] { "brambledart_projectile", "brambledart_stuck", "brambledart_burst", "hartsbound_cast", "hartsbound_trail", "hartsbound_ring", "hivecall_cast", "hivecall_swarm", "hivecall_sting", "hivecall_hive", "hivecall_land", "hivecall_prick", "dawnquartz_glow", "herdward_setbonus", "grimoire_cast", "honeyedtea_drink", "thistlethorn_tip_idle", "stagcrown_crown_idle", "thistlethorn_equip", "stagcrown_equip" } },
            new Group { Biome = "blackforest", Keys = new[] { "wispseeker_cast", "wispseeker_projectile", "wispseeker_split", "wispseeker_wisp", "wispseeker_hit", "amberentomb_cast", "amberentomb_glob", "amberentomb_shell", "amberentomb_shatter", "amberentomb_slow", "barrowlantern_plant", "barrowlantern", "barrowlantern_drain", "barrowlantern_expire", "gravewarden_aura", "burialamber_glow", "wispeyebroth_drink", "wispwood_tip_idle", "ambersap_tip_idle", "wispwood_equip", "ambersap_equip" } },
            new Group { Biome = "swamp", Keys = new[] { "siphontether_cast", "siphontether_beam", "siphontether_drain", "siphontether_heal", "siphontether_snap", "gravetide_cast", "gravetide_wave", "gravetide_soaked", "gravetide_splash", "rotbloom_plant", "rotbloom", "rotbloom_pulse", "rotbloom_cleanse", "rotbloom_wither", "bogblooded_aura", "bogblooded_lifesteal", "mireglass_glow", "mirebrew_drink", "leechfang_tip_idle", "bogtide_tip_idle", "leechfang_equip", "bogtide_equip" } },
            new Group { Biome = "mountain", Keys = new[] { "spirithowl_cast", "spirithowl_wolf", "spirithowl_bite", "spirithowl_fade", "crystalbastion_cast", "crystalbastion_wall", "crystalbastion_block", "crystalbastion_shatter", "galestep_cast", "galestep_trail", "galestep_hit", "packbound_burst", "packbound_howl", "packbound_empowered", "skyfrost_glow", "skyfrostchowder_drink", "wolfcall_tip_idle", "golemheart_tip_idle", "wolfcall_equip", "golemheart_equip" } },
            new Group { Biome = "plains", Keys = new[] { "needlevolley_cast", "needlevolley_bolt", "needlevolley_hit", "needlevolley_mark", "needlevolley_burst", "pitchgeyser_cast", "pitchgeyser_erupt", "pitchgeyser_pool", "pitchgeyser_ignite", "pitchgeyser_burning", "kingbrand_cast", "kingbrand_mark", "kingbrand_flare", "kingbrand_blind", "sunglass_glow", "sunsworn_aura", "sunsworn_burst", "suntart_eat", "squitoneedle_tip_idle", "kingbrand_tip_idle", "squitoneedle_equip", "kingbrand_equip" } },
            new Group { Biome = "mistlands", Keys = new[] { "echopulse_cast", "echopulse_wave", "echopulse_hit", "echopulse_mark", "gravitywell_cast", "gravitywell_well", "gravitywell_collapse", "mistwalk_cast", "mistwalk_body", "mistwalk_trail", "mistwalk_end", "mistheart_glow", "clearsight_aura", "clearsight_burst", "mistcustard_eat", "echochitin_tip_idle", "runelantern_tip_idle", "echochitin_equip", "runelantern_equip" } },
        };

        public override string Name { get { return "magic_fxtest"; } }
        public override bool IsCheat { get { return true; } }

        public static void Register()
        {
            Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new FxTestCommand());
        }

        public override string Help { get { return "Eitrbound: show every spell effect in front of you and log their shaders (optional: meadows | blackforest | swamp | mountain | plains | mistlands)"; } }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Only the first argument is used; it is lowercased and its spaces are removed, so
            // "Black Forest" matches blackforest. With no argument, biome stays null and all
            // groups are shown.
            string biome = args != null && args.Length > 0 ? args[0].ToLowerInvariant().Replace(" ", "") : null;
            Vector3 fwd = player.transform.forward;
            Vector3 right = player.transform.right;
            StringBuilder report = new StringBuilder("magic_fxtest:\n");
            int rowIndex = 0;
            foreach (Group group in Groups)
            {
                // The match is by prefix, so "m" keeps meadows, mountain and mistlands while "sw"
                // keeps only swamp. An argument that matches no group spawns nothing and logs only
                // the header.
                if (biome != null && !group.Biome.StartsWith(biome))
                {
                    continue;
                }
                report.Append(" [").Append(group.Biome).Append("]\n");
                for (int i = 0; i < group.Keys.Length; i++)
                {
                    string key = group.Keys[i];
                    // Ground keys sit at foot level and all others are raised 0.8 units. The
                    // prefix tests cover whole families: rotbloom, rotbloom_plant, rotbloom_pulse
                    // and rotbloom_wither are grounded but rotbloom_cleanse is not. The
                    // amberentomb_s test catches amberentomb_shell, amberentomb_shatter and
                    // amberentomb_slow, and the mistlands ground keys come from MistGround.
                    bool ground = key == "barrowlantern" || key == "barrowlantern_plant" || (key.StartsWith("rotbloom") && key != "rotbloom_cleanse") || key == "gravetide_wave" || key == "gravetide_soaked" || key == "gravetide_cast" || key == "bogblooded_aura" || key == "mireglass_glow" || key.StartsWith("amberentomb_s") || key == "burialamber_glow" || key == "gravewarden_aura" || key == "herdward_setbonus" || key == "hartsbound_ring" || key == "dawnquartz_glow" || key == "spirithowl_wolf" || key == "spirithowl_fade" || (key.StartsWith("crystalbastion_") && key != "crystalbastion_block") || key == "galestep_cast" || key == "galestep_trail" || (key.StartsWith("packbound_") && key != "packbound_empowered") || key == "skyfrost_glow" || key == "skyfrostchowder_drink" || key == "pitchgeyser_erupt" || key == "pitchgeyser_pool" || key == "pitchgeyser_ignite" || key == "pitchgeyser_burning" || key == "kingbrand_mark" || key == "kingbrand_flare" || key == "sunglass_glow" || key == "sunsworn_aura" || key == "sunsworn_burst" || key == "suntart_eat" || MistGround.Contains(key);
                    // Each row shown is 6 units further ahead, and the keys in a row are 1.8 units
                    // apart, centred on the player. In a 20-key row, i = 0 lands at (0 − 10) × 1.8
                    // = −18 (to the left) and i = 19 at +16.2; the first row shown is 6 units
                    // ahead and the second 12.
                    Vector3 spot = player.transform.position + fwd * (6f + rowIndex * 6f) + right * ((i - group.Keys.Length / 2f) * 1.8f) + (ground ? Vector3.zero : Vector3.up * 0.8f);
                    GameObject holder = new GameObject("fxtest_" + key);
                    holder.transform.position = spot;
                    // The holder faces along the player's right, so each effect's forward axis
                    // runs along its row.
                    holder.transform.rotation = Quaternion.LookRotation(right);

                    GameObject bundled = Bundles.Get<GameObject>("vfx_" + key);
                    // A missing prefab leaves a gap in the row, because i still advances. Its
                    // holder is destroyed at once, since nothing will be built under it.
                    if (bundled == null)
                    {
                        report.Append("  ").Append(key).Append(": not in bundle\n");
                        UnityEngine.Object.Destroy(holder);
                        continue;
                    }
                    bool small = key == "pitchgeyser_pool" || key == "pitchgeyser_ignite" || key == "pitchgeyser_burning" || key == "kingbrand_flare" || key == "gravitywell_well" || key == "gravitywell_collapse" || key == "echopulse_wave" || key == "mistwalk_trail";
                    SpellFx.BuildLocal(key, holder.transform, small ? 0.3f : 1f);
                    // The holder is destroyed after eight seconds, and the effect built under it
                    // goes with it.
                    UnityEngine.Object.Destroy(holder, 8f);
                    // Inactive children are included (true) and null material slots are skipped,
                    // so effects that start hidden are reported too. A shader the running GPU
                    // cannot use is tagged UNSUPPORTED.
                    foreach (Renderer renderer in holder.GetComponentsInChildren<Renderer>(true))
                    {
                        foreach (Material mat in renderer.sharedMaterials.Where(x => x != null))
                        {
                            report.Append("  ").Append(key).Append(" / ").Append(renderer.name).Append(": ").Append(mat.name)
                                .Append(" -> ").Append(mat.shader != null ? mat.shader.name + (mat.shader.isSupported ? "" : " (UNSUPPORTED)") : "null shader").Append('\n');
                        }
                    }
                }
                // This only advances for groups that pass the filter, so a single chosen biome is
                // always placed in the first row, 6 units ahead.
                rowIndex++;
            }
            Log.Info(report.ToString());
            // The ?. skips the console notice when no console instance exists; the log entry above
            // is still written.
            Console.instance?.Print("magic_fxtest: effects spawned in front of you (one row per biome), details in the BepInEx log");
        }

        private static readonly string[] MistGround = { "echopulse_mark", "gravitywell_well", "gravitywell_collapse", "mistwalk_cast", "mistwalk_body", "mistwalk_trail", "mistwalk_end", "mistheart_glow", "clearsight_aura", "clearsight_burst", "mistcustard_eat" };

        /// <summary>
        /// One row of the layout: Biome is matched against the argument by prefix, and Keys lists
        /// the effect names in row order.
        /// </summary>
        private class Group
        {
            public string Biome;
            public string[] Keys;
        }
    }
}
