/*
 * Implements the 'magic_cloth' console command, which inspects and tunes the robe cloth on the
 * local player. Run switches on the first argument. on, off and config set the runtime switch
 * ArmorCloth.Tuning.On, while set and reset edit the override table ArmorCloth.Tuning.Over, and
 * each of these then asks ArmorCloth to rebuild what is worn. info builds a text report from
 * ArmorCloth's specs, tuning values, worn pieces and MagicaCloth settings. watch hands the current
 * pieces to a ClothWatch object, which samples their meshes for a while and prints a summary. All
 * output passes through Out to both the game console and the log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace TelneNia.Fx
{
    // Console command 'magic_cloth': shows and retunes the cloth setup of the robe sets.
    // Every change rebuilds the cloth on what the local player wears.
    internal class ClothCommand : ConsoleCommand
    {
        public override string Name { get { return "magic_cloth"; } }
        public override string Help
        {
            get { return "Eitrbound robe cloth: info | on | off | config | set <param> <value> | reset | watch <seconds>"; }
        }
        public override bool IsCheat { get { return false; } }
        public override bool IsNetwork { get { return false; } }

        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new ClothCommand());
        }

        public override List<string> CommandOptionList()
        {
            return new List<string> { "info", "on", "off", "config", "set", "reset", "watch" };
        }

        /// <summary>
        /// Prints each non-empty line to the in-game console when one exists, and always logs the
        /// whole text once, with the prefix repeated on every line.
        /// </summary>
        internal static void Out(string text)
        {
            foreach (string line in text.Split('\n'))
                if (line.Length != 0 && Console.instance != null)
                    Console.instance.Print("[cloth] " + line);
            Log.Info("[cloth] " + text.Replace("\n", "\n[cloth] "));
        }

        public override void Run(string[] args)
        {
            // With no argument the command shows info, and the subcommand is lowercased so "ON"
            // works like "on".
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "info";
            try
            {
                switch (sub)
                {
                    case "info":
                        Out(Info());
                        break;
                    case "on":
                    case "off":
                        // On is nullable: true or false forces every set, and null (the config
                        // case) hands control back to each set's own switch.
                        ArmorCloth.Tuning.On = sub == "on";
                        Out("robe cloth " + sub.ToUpperInvariant() + " for every set (until 'magic_cloth config' or a restart); " + RebuildText());
                        break;
                    case "config":
                        ArmorCloth.Tuning.On = null;
                        Out("robe cloth follows each set's RobeClothPhysics switch again; " + RebuildText());
                        break;
                    case "set":
                        // Fewer than three arguments prints the usage line with every parameter
                        // name and changes nothing.
                        if (args.Length < 3) { Out("usage: magic_cloth set <param> <value>; params: " + string.Join(" ", ArmorCloth.Tuning.Defaults.Keys)); break; }
                        string key = args[1].ToLowerInvariant();
                        float val;
                        if (!ArmorCloth.Tuning.Defaults.ContainsKey(key)) { Out("unknown param '" + key + "'; params: " + string.Join(" ", ArmorCloth.Tuning.Defaults.Keys)); break; }
                        // Commas become dots and parsing is culture-independent, so "0,5" and
                        // "0.5" both give 0.5; the value is stored without a range check.
                        if (!float.TryParse(args[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val)) { Out("'" + args[2] + "' is not a number"); break; }
                        // The override stays until reset clears the table.
                        ArmorCloth.Tuning.Over[key] = val;
                        Out(key + " = " + val.ToString(CultureInfo.InvariantCulture) + " (default " + ArmorCloth.Tuning.Defaults[key].ToString(CultureInfo.InvariantCulture) + "); " + RebuildText());
                        break;
                    case "reset":
                        ArmorCloth.Tuning.Over.Clear();
                        Out("tuning overrides cleared; " + RebuildText());
                        break;
                    case "watch":
                        float secs = 5f;
                        // No argument keeps 5 s; an unparsable one leaves secs at 0, which the
                        // clamp raises to 0.25, and "watch 300" is cut to 120.
                        if (args.Length > 1) float.TryParse(args[1].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out secs);
                        secs = Mathf.Clamp(secs, 0.25f, 120f);
                        List<ArmorCloth.Piece> pieces = ArmorCloth.LocalPieces();
                        // When nothing is worn, no watch object is created.
                        if (pieces.Count == 0) { Out("no cloth piece on you (is the robe cloth on? 'magic_cloth on')"); break; }
                        ClothWatch.Begin(pieces, secs);
                        Out("watching " + pieces.Count + " piece(s) for " + secs.ToString("0.##") + " s; move now");
                        break;
                    default:
                        Out(Help);
                        break;
                }
            }
            catch (Exception e) { Out("error: " + e); }
        }

        private static string RebuildText()
        {
            // The message depends only on whether ArmorCloth.Rebuild returned true.
            return ArmorCloth.Rebuild() ? "rebuilding what you wear (info in a moment)" : "no local player, applies on the next equip";
        }

        /// <summary>
        /// Formats with at most three decimals and no trailing zeros, e.g. 0.5 gives "0.5" and
        /// 1.23456 gives "1.235".
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        private static string Info()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("robe cloth: " + (ArmorCloth.Tuning.On.HasValue
                ? (ArmorCloth.Tuning.On.Value ? "ON (runtime)" : "OFF (runtime)")
                : "per set config") + "\n");
            foreach (ArmorCloth.Spec s in ArmorCloth.RobeSpecs)
                sb.Append("  " + s.MeshName + ": config " + (s.DefaultOn ? "on" : "off") + ", now " + (ArmorCloth.Enabled(s) ? "on" : "off") + (s.Hood ? ", hood" : ", hem x" + F(s.HemScale)) + "\n");
            // Lists every default key with its current value from Tuning.Get, starred when the
            // override table holds that key.
            sb.Append("tuning: " + string.Join(", ", ArmorCloth.Tuning.Defaults.Keys.Select(k => k + " " + F(ArmorCloth.Tuning.Get(k)) + (ArmorCloth.Tuning.Over.ContainsKey(k) ? "*" : ""))) + "  (* = override; <0 = vanilla cape value)\n");
            List<ArmorCloth.Piece> pieces = ArmorCloth.LocalPieces();
            if (pieces.Count == 0) sb.Append("no cloth piece on you\n");
            foreach (ArmorCloth.Piece p in pieces)
            {
                sb.Append(p.Name + ": " + p.Rest.Length + " vertices, fixed " + p.FixedCount + ", free " + p.FreeCount + ", proxy " + Proxy(p.Cloth) + "\n");
                ArmorCloth.RefineStats st;
                // Stats is keyed by the spec's mesh name, falling back to the piece source, and a
                // piece with no entry gets no pins line.
                if (ArmorCloth.Stats.TryGetValue(p.Spec.MeshName != null ? p.Spec.MeshName : p.Source, out st))
                    sb.Append("  pins: " + (st != null ? st.ToString() : null) + "\n");
                sb.Append("  " + Params(p.Cloth) + "\n");
                sb.Append("  colliders: " + (p.Cols.Count == 0 ? "none" : string.Join(", ", p.Cols.Select(c => c.Name + " r" + F(c.R)))) + "\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the proxy mesh vertex count through Harmony's Traverse reflection, trying both
        /// spellings and a property before a field; a missing member or any exception yields "?".
        /// </summary>
        private static string Proxy(MagicaCloth2.MagicaCloth c)
        {
            try
            {
                object vm = Traverse.Create(c.Process).Property("ProxyMeshContainer").Field("shareVirtualMesh").GetValue();
                if (vm == null) return "?";
                Traverse t = Traverse.Create(vm);
                foreach (string name in new[] { "VertexCount", "vertexCount" })
                {
                    if (t.Property(name).PropertyExists()) return (t.Property(name).GetValue() != null ? t.Property(name).GetValue().ToString() : null) ?? "?";
                    if (t.Field(name).FieldExists()) return (t.Field(name).GetValue() != null ? t.Field(name).GetValue().ToString() : null) ?? "?";
                }
            }
            catch (Exception) { }
            return "?";
        }

        /// <summary>
        /// If any read throws, the message is appended after the parts already written, so the info
        /// report still completes.
        /// </summary>
        private static string Params(MagicaCloth2.MagicaCloth c)
        {
            MagicaCloth2.ClothSerializeData d = c.SerializeData;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                MagicaCloth2.MotionConstraint.SerializeData m = d.motionConstraint;
                sb.Append("maxdist " + (m.useMaxDistance ? F(m.maxDistance.value) + (m.maxDistance.useCurve ? " graded" : " flat") : "off"));
                MagicaCloth2.AngleConstraint.RestorationSerializeData ar = d.angleRestorationConstraint;
                sb.Append(", restore " + (ar.useAngleRestoration ? F(ar.stiffness.value) : "off"));
                sb.Append(", bending " + F(d.triangleBendingConstraint.stiffness));
                sb.Append(", tether " + F(d.tetherConstraint.distanceCompression));
                sb.Append(", inertia world " + F(d.inertiaConstraint.worldInertia) + " local " + F(d.inertiaConstraint.localInertia));
                sb.Append(", gravity " + F(d.gravity) + ", damping " + F(d.damping.value));
                sb.Append(", reduce " + F(d.reductionSetting.simpleDistance) + "/" + F(d.reductionSetting.shapeDistance));
                sb.Append(", custom skinning " + (d.customSkinningSetting != null && d.customSkinningSetting.enable ? "on" : "off"));
                sb.Append(", collision " + d.colliderCollisionConstraint.mode + " friction " + F(d.colliderCollisionConstraint.friction));
            }
            catch (Exception ex) { sb.Append(" (" + ex.Message + ")"); }
            return sb.ToString();
        }
    }

    // Runtime measurement for 'magic_cloth watch'.
    internal class ClothWatch : MonoBehaviour
    {
        /// <summary>
        /// Creates a GameObject that survives scene loads, gives it one accumulator per piece and
        /// starts Run; Run destroys the object when done, so every watch call gets its own.
        /// </summary>
        public static void Begin(List<ArmorCloth.Piece> pieces, float secs)
        {
            GameObject go = new GameObject("MagicClothWatch");
            DontDestroyOnLoad(go);
            ClothWatch w = go.AddComponent<ClothWatch>();
            w.acc = pieces.Select(p => new Acc { P = p }).ToList();
            w.secs = secs;
            w.StartCoroutine(w.Run());
        }

        /// <summary>
        /// Per-piece totals across samples. MinRatio and Lowest start at float.MaxValue so the
        /// first sample replaces them, and Last holds the previous vertex array for the Stale
        /// count.
        /// </summary>
        private class Acc
        {
            public ArmorCloth.Piece P;
            public int Samples;
            public int Stale;
            public float MaxOff;
            public float MinRatio = float.MaxValue;
            public float MaxRatio;
            public float Lowest = float.MaxValue;
            public int MaxInside;
            public Vector3[] Last;
        }

        private List<Acc> acc;
        private float secs;

        private System.Collections.IEnumerator Run()
        {
            // Samples every 0.25 s until the end time, so a 5 s watch takes about 20 samples, then
            // prints the summary and removes itself.
            float end = Time.time + secs;
            while (Time.time < end)
            {
                foreach (Acc a in acc) Sample(a);
                yield return new WaitForSeconds(0.25f);
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder("watch " + secs.ToString("0.##") + " s:\n");
            foreach (Acc a in acc)
            {
                // A piece that never yielded a sample is reported on its own line instead of with
                // meaningless extremes.
                if (a.Samples == 0) { sb.Append(a.P.Name + ": no samples (piece gone or its mesh not readable)\n"); continue; }
                sb.Append(a.P.Name + ": " + a.Samples + " samples"
                    + (a.Stale > 0 ? " (" + a.Stale + " unchanged)" : "")
                    + ", max offset from rest " + a.MaxOff.ToString("0.000") + " m, edge length x" + a.MinRatio.ToString("0.000") + ".." + "x" + a.MaxRatio.ToString("0.000") + " of rest"
                    + ", lowest point " + a.Lowest.ToString("0.000") + " m above the feet"
                    + ", up to " + a.MaxInside + " free vertices inside a leg/head collider\n");
            }
            ClothCommand.Out(sb.ToString());
            Destroy(gameObject);
        }

        private static void Sample(Acc a)
        {
            ArmorCloth.Piece p = a.P;
            // A dead piece, a missing mesh, a vertex count different from the rest pose, or an
            // unreadable mesh skips the sample without counting it.
            if (!p.Alive || p.MF == null) return;
            Mesh m = p.MF.sharedMesh;
            if (m == null || m.vertexCount != p.Rest.Length || !m.isReadable) return;
            Vector3[] v = m.vertices;
            // Stale counts samples whose vertices match the previous sample exactly.
            if (a.Last != null && v.SequenceEqual(a.Last)) a.Stale++;
            a.Last = v;
            Matrix4x4 l2w = p.R.transform.localToWorldMatrix;
            // Heights are measured from the owner's position; with no owner, feet is 0 and Lowest
            // becomes an absolute world height.
            float feet = p.Owner != null ? p.Owner.position.y : 0f;
            float off = 0f, lowest = float.MaxValue;
            int inside = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 w = l2w.MultiplyPoint3x4(v[i]);
                if (w.y < lowest) lowest = w.y;
                // The lowest point covers all vertices, but offset and collider checks apply only
                // to free ones.
                if (!p.Free[i]) continue;
                // MultiplyVector applies the renderer's rotation and scale but not its position,
                // turning the local displacement from rest into a world-space distance.
                float d = l2w.MultiplyVector(v[i] - p.Rest[i]).magnitude;
                if (d > off) off = d;
                foreach (ArmorCloth.Col c in p.Cols)
                    if (c.Body && c.Inside(w)) { inside++; break; }
            }
            float mn = float.MaxValue, mx = 0f;
            // Edges stores two vertex indices per edge; the ratio compares current and rest length
            // in mesh space, e.g. rest 0.1 and current 0.12 give 1.2.
            for (int e = 0; e < p.RestLen.Length; e++)
            {
                float rest = p.RestLen[e];
                // Near-zero rest lengths are skipped so the division cannot blow up.
                if (rest < 1e-7f) continue;
                float ratio = (v[p.Edges[2 * e]] - v[p.Edges[2 * e + 1]]).magnitude / rest;
                if (ratio < mn) mn = ratio;
                if (ratio > mx) mx = ratio;
            }
            a.Samples++;
            a.MaxOff = Mathf.Max(a.MaxOff, off);
            // Pieces with no edges leave the ratio totals untouched.
            if (p.RestLen.Length > 0) { a.MinRatio = Mathf.Min(a.MinRatio, mn); a.MaxRatio = Mathf.Max(a.MaxRatio, mx); }
            a.Lowest = Mathf.Min(a.Lowest, lowest - feet);
            a.MaxInside = Mathf.Max(a.MaxInside, inside);
        }
    }
}
