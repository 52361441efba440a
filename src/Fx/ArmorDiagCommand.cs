/*
 * Implements a console command that inspects and adjusts the skinned mesh renderers on the local
 * player whose shared materials are named starting with "Magic" and containing "_mat". Run reads
 * the first argument (dump when there is none), collects those renderers through Worn, and stops
 * every other subcommand when none are found. dump builds one text report: per renderer its mesh,
 * shadow flags, the MagicaCloth components that list it as a source, and normal statistics from a
 * baked copy; then each distinct material's shader properties; then three vanilla prefabs for
 * comparison. set and flat write to shared materials, so the change reaches every renderer using
 * them, and FlatWas keeps the colours that flat off restores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneNia.Fx
{
    // Look check for the eitrbound armor copies (magic_armordiag):
    //  - dump: what we drew, with what, and in which render queue
    //  - shadows on|off: flip cast and receive on all worn copies
    //  - set <prop> <value>: set a float on all worn materials that have it
    //  - flat on|off: grey tint on all worn materials with _Color, off restores the tint
    internal class ArmorDiagCommand : ConsoleCommand
    {
        /// <summary>
        /// Invariant culture makes every printed number use a dot whatever the game's locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        /// <summary>
        /// Static and never reset, so the vanilla section reaches the log once per process however
        /// many materials LogAtLoad sees.
        /// </summary>
        private static bool vanillaLogged;

        public override string Name => "magic_armordiag";
        public override string Help => "Eitrbound armor look check: dump | shadows on|off | set <prop> <value> | flat on|off";
        public override bool IsCheat => false;
        public override bool IsNetwork => false;

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new ArmorDiagCommand());
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "dump", "shadows", "set", "flat" };
        }

        // each console line on its own, the log gets the whole text as one entry
        internal static void Out(string text)
        {
            // Empty pieces are skipped, so the trailing newline of a Dump report adds no blank
            // console line. When the console does not exist yet, nothing is printed but the log
            // entry below is still written.
            foreach (string line in text.Split('\n'))
            {
                if (line.Length > 0)
                {
                    Console.instance?.Print("[armordiag] " + line);
                }
            }

            // The tag is repeated after every newline so each log line carries it; a text ending
            // in a newline leaves a final bare tag line.
            Log.Info("[armordiag] " + text.Replace("\n", "\n[armordiag] "));
        }

        public override void Run(string[] args)
        {
            // Subcommand names are matched in lower case, so DUMP and dump behave the same.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "dump";
            try
            {
                // dump still runs with an empty list and prints a count of 0 plus the vanilla
                // section; every other subcommand needs at least one renderer.
                List<SkinnedMeshRenderer> worn = Worn();
                if (sub != "dump" && worn.Count == 0)
                {
                    Out("no Elridor armor renderer on you");
                    return;
                }

                switch (sub)
                {
                    case "dump":
                        Out(Dump(worn));
                        break;

                    case "shadows":
                    {
                        // Any second word except off means on, so "shadows no" and a bare
                        // "shadows" both turn shadows on.
                        bool on = args.Length >= 2 ? args[1].ToLowerInvariant() != "off" : true;
                        foreach (SkinnedMeshRenderer r in worn)
                        {
                            r.shadowCastingMode = on ? ShadowCastingMode.On : ShadowCastingMode.Off;
                            r.receiveShadows = on;
                        }
                        Out($"shadows {(on ? "ON" : "OFF")} on {worn.Count} armor renderers (cast and receive)");
                        break;
                    }

                    case "set":
                    {
                        // A comma is turned into a dot first, so "0,5" parses as 0.5. The property
                        // name in args[1] is used exactly as typed.
                        if (args.Length < 3 || !float.TryParse(args[2].Replace(',', '.'), NumberStyles.Float, CI, out float value))
                        {
                            Out("usage: magic_armordiag set <property> <value>");
                            break;
                        }
                        int changed = 0;
                        // Mats removes duplicates, so a material shared by two renderers is
                        // printed and changed once. The old value is read before SetFloat so the
                        // line shows old -> new.
                        foreach (Material m in Mats(worn))
                        {
                            if (m.HasProperty(args[1]))
                            {
                                Out($"{m.name}: {args[1]} {m.GetFloat(args[1]).ToString("0.###", CI)} -> {value.ToString(CI)}");
                                m.SetFloat(args[1], value);
                                changed++;
                            }
                        }
                        if (changed == 0)
                        {
                            Out("no worn armor material has '" + args[1] + "'");
                        }
                        break;
                    }

                    case "flat":
                    {
                        // Same reading as shadows: only an explicit off restores.
                        bool grey = args.Length >= 2 ? args[1].ToLowerInvariant() != "off" : true;
                        foreach (Material m in Mats(worn))
                        {
                            if (!m.HasProperty("_Color"))
                            {
                                continue;
                            }
                            if (grey)
                            {
                                // Only the first grey run saves the colour, so running flat on
                                // twice does not overwrite the saved original with the grey.
                                // Example: a tint of (1,0.5,0.5,1) is saved, a second flat on
                                // keeps it, and flat off writes it back.
                                if (!FlatWas.ContainsKey(m))
                                {
                                    FlatWas[m] = m.GetColor("_Color");
                                }
                                // The three-argument Color constructor sets alpha to 1, so the
                                // grey is also fully opaque.
                                m.SetColor("_Color", new Color(0.85f, 0.85f, 0.85f));
                            }
                            else if (FlatWas.TryGetValue(m, out Color was))
                            {
                                m.SetColor("_Color", was);
                            }
                        }
                        Out("tint " + (grey ? "grey 0.85" : "restored"));
                        break;
                    }

                    default:
                        Out(Help);
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception is caught and its full text, stack trace included, goes to both
                // the console and the log.
                Out("failed: " + e);
            }
        }

        // all armor renderers of ours on the local player, recognised by our material names (Magic..._mat)
        private static List<SkinnedMeshRenderer> Worn()
        {
            // The null test also matches a destroyed player.
            Player p = Player.m_localPlayer;
            // The test uses Unity's overloaded equality, which also treats a destroyed player as
            // null.
            if (p == null)
            {
                return new List<SkinnedMeshRenderer>();
            }
            // The true argument includes renderers on inactive children, so armor pieces that are
            // hidden still count. One matching material slot is enough to select a renderer.
            return p.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r =>
                r.sharedMaterials.Any(m => m != null && m.name.StartsWith("Magic") && m.name.Contains("_mat"))).ToList();
        }

        private static IEnumerable<Material> Mats(List<SkinnedMeshRenderer> rs)
        {
            // Null material slots are dropped, and a material used by several renderers appears
            // once.
            return rs.SelectMany(r => r.sharedMaterials).Where(m => m != null).Distinct();
        }

        private static string Dump(List<SkinnedMeshRenderer> rs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{rs.Count} armor renderers of ours on you\n");
            foreach (SkinnedMeshRenderer r in rs)
            {
                MagicaCloth mc = r.GetComponent<MagicaCloth>() ?? r.GetComponentInParent<MagicaCloth>();
                // The whole hierarchy under the renderer's root is searched, inactive objects
                // included, for cloth components whose serialized source list contains this
                // renderer.
                List<MagicaCloth> clothes = r.transform.root.GetComponentsInChildren<MagicaCloth>(true)
                    .Where(c => c.SerializeData?.sourceRenderers != null && c.SerializeData.sourceRenderers.Contains(r)).ToList();
                sb.Append($"renderer {r.name} ({r.gameObject.activeInHierarchy}): " +
                    $"mesh {(r.sharedMesh != null ? r.sharedMesh.name + " " + r.sharedMesh.vertexCount + " v" : "none")}, " +
                    $"shadows cast {r.shadowCastingMode} receive {r.receiveShadows}, " +
                    $"MagicaCloth {(clothes.Count == 0 ? "none" : string.Join(",", clothes.Select(c => c.name + (c.isActiveAndEnabled ? " on" : " off"))))}\n");
                sb.Append($"  {NormalStats(r)}\n");
            }
            // Materials follow after all renderers, each distinct material once.
            foreach (Material m in Mats(rs))
            {
                sb.Append(MaterialText(m));
            }
            sb.Append(VanillaText());
            return sb.ToString();
        }

        // normal statistics of the live baked mesh: percentiles of the angle between the drawn
        // normals along each edge, the same for the summed face normals, and the angle between a
        // vertex normal and its summed face normal (sampled over every third vertex)
        internal static string NormalStats(SkinnedMeshRenderer r)
        {
            if (r.sharedMesh == null)
            {
                return "no mesh";
            }
            // BakeMesh takes the current skinned pose, so the statistics describe the deformed
            // mesh as drawn, not the rest mesh. The arrays are copied out before the temporary
            // mesh is destroyed.
            Mesh baked = new Mesh();
            r.BakeMesh(baked);
            Vector3[] vs = baked.vertices;
            Vector3[] ns = baked.normals;
            int[] tris = baked.triangles;
            UnityEngine.Object.Destroy(baked);
            if (ns.Length != vs.Length || vs.Length == 0)
            {
                return "no normals";
            }
            // per-vertex surface direction: the sum of the adjacent face normals
            Vector3[] per = new Vector3[vs.Length];
            for (int t = 0; t < tris.Length; t += 3)
            {
                // The cross product is left unnormalised; its length is twice the triangle's area,
                // so larger faces weigh more in each vertex sum.
                Vector3 fn = Vector3.Cross(vs[tris[t + 1]] - vs[tris[t]], vs[tris[t + 2]] - vs[tris[t]]);
                per[tris[t]] += fn; per[tris[t + 1]] += fn; per[tris[t + 2]] += fn;
            }
            List<float> vsUnit = new List<float>(), perUnit = new List<float>(), vsPer = new List<float>();
            for (int t = 0; t < tris.Length; t += 3)
            {
                for (int i = 0; i < 3; i++)
                {
                    int a = tris[t + i], b = tris[t + (i + 1) % 3];
                    // Each edge is counted only in the direction where the first index is lower. A
                    // shared edge wound as a-b in one triangle and b-a in its neighbour is
                    // therefore counted once.
                    if (a > b) continue;
                    vsUnit.Add(Vector3.Angle(ns[a], ns[b]));
                    perUnit.Add(Vector3.Angle(per[a], per[b]));
                }
            }
            // This samples vertex indices 0, 3, 6 and so on. Vertices with a zero face-normal sum,
            // such as those no triangle uses, are skipped.
            for (int v = 0; v < vs.Length; v += 3)
            {
                if (per[v] != Vector3.zero) vsPer.Add(Vector3.Angle(ns[v], per[v]));
            }
            // The last figure is the share of sampled vertices whose drawn normal is more than 90
            // degrees from the surface, for example 3 of 200 gives 1.5 %.
            return "live normals: edge angle drawn median " + Pct(vsUnit, 50) + " p90 " + Pct(vsUnit, 90) +
                " | surface median " + Pct(perUnit, 50) + " p90 " + Pct(perUnit, 90) +
                " | drawn vs surface median " + Pct(vsPer, 50) + ", over 90 deg " + (vsPer.Count == 0 ? 0f : 100f * vsPer.Count(x => x > 90f) / vsPer.Count).ToString("0.0", CI) + " %";
        }

        /// <summary>
        /// The list is sorted in place and the lower nearest rank is taken: with 11 values, p90
        /// gives index (int)(0.9*10)=9. The clamp keeps percents outside 0 to 100 inside the list.
        /// </summary>
        private static string Pct(List<float> a, float p)
        {
            if (a.Count == 0) return "-";
            a.Sort();
            return a[Mathf.Clamp((int)(p / 100f * (a.Count - 1)), 0, a.Count - 1)].ToString("0.0", CI);
        }

        internal static string MaterialText(Material m)
        {
            StringBuilder sb = new StringBuilder();
            Shader sh = m.shader;
            // When the shader is null, only this first line is returned.
            sb.Append($"material {m.name}: shader {(sh != null ? sh.name : "null")}, queue {m.renderQueue}, keywords [{string.Join(" ", m.shaderKeywords)}]\n");
            if (sh == null)
            {
                return sb.ToString();
            }
            // Each shader property is printed with this material's current value, chosen by its
            // type; any type not handled here prints as "=?".
            int n = sh.GetPropertyCount();
            List<string> props = new List<string>();
            for (int i = 0; i < n; i++)
            {
                string pn = sh.GetPropertyName(i);
                switch (sh.GetPropertyType(i))
                {
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        props.Add(pn + "=" + m.GetFloat(pn).ToString("0.###", CI));
                        break;
                    case ShaderPropertyType.Color:
                        props.Add(pn + "=" + Col(m.GetColor(pn)));
                        break;
                    case ShaderPropertyType.Vector:
                        props.Add(pn + "=" + m.GetVector(pn).ToString("0.###"));
                        break;
                    case ShaderPropertyType.Texture:
                    {
                        Texture t = m.GetTexture(pn);
                        props.Add(pn + "=" + (t != null ? t.name : "none"));
                        break;
                    }
                    default:
                        props.Add(pn + "=?");
                        break;
                }
            }
            sb.Append("  " + string.Join(", ", props) + "\n");
            return sb.ToString();
        }

        /// <summary>
        /// Prints r, g, b and a with at most two decimals.
        /// </summary>
        private static string Col(Color c)
        {
            return "(" + c.r.ToString("0.##", CI) + "," + c.g.ToString("0.##", CI) + "," + c.b.ToString("0.##", CI) + "," + c.a.ToString("0.##", CI) + ")";
        }

        // the vanilla armor and the cape we mimic, for side-by-side compare (shader, queue, props)
        internal static string VanillaText()
        {
            StringBuilder sb = new StringBuilder();
            // For each prefab, only the first skinned renderer that has a material is reported,
            // and only its first shared material.
            foreach (string name in new[] { "ArmorIronLegs", "ArmorMageChest", "CapeLinen" })
            {
                GameObject pf = SpellFx.Vanilla(name);
                if (pf == null)
                {
                    sb.Append($"vanilla {name}: not found\n");
                    continue;
                }
                Renderer vr = pf.GetComponentsInChildren<Renderer>(true).FirstOrDefault(x => x is SkinnedMeshRenderer && x.sharedMaterial != null);
                if (vr == null)
                {
                    sb.Append($"vanilla {name}: no skinned renderer\n");
                    continue;
                }
                sb.Append($"vanilla {name} ({vr.name}, shadows {vr.shadowCastingMode}):\n");
                sb.Append(MaterialText(vr.sharedMaterial));
            }
            return sb.ToString();
        }

        // verbose log of a material at load, the vanilla references only once
        internal static void LogAtLoad(Material m)
        {
            try
            {
                // The final newline is trimmed before tagging, so no bare tag line is left at the
                // end, unlike in Out.
                Log.Verbose("[armordiag] " + MaterialText(m).TrimEnd('\n').Replace("\n", "\n[armordiag] "));
                if (!vanillaLogged)
                {
                    // The flag is set before the dump, so if VanillaText throws, it is not tried
                    // again.
                    vanillaLogged = true;
                    Log.Verbose("[armordiag] " + VanillaText().TrimEnd('\n').Replace("\n", "\n[armordiag] "));
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, as a warning, and the exception goes no further than
                // this method.
                Log.Warn("[armordiag] material dump failed: " + e.Message);
            }
        }

        /// <summary>
        /// Keyed by material object; entries are only added, never removed, so each material keeps
        /// its first saved tint for the rest of the process.
        /// </summary>
        private static readonly Dictionary<Material, Color> FlatWas = new Dictionary<Material, Color>();
    }
}
