/*
 * Draws the grimoire HUD with Unity IMGUI: a cycle-cast list when that mode is on, otherwise a
 * radial chooser while the wheel is open, otherwise a one-line panel for the selected spell. The
 * wheel's state lives in static fields: OpenWheel resets it, a Harmony prefix on
 * Player.SetMouseLook adds look input to _steer while it is open, each DrawWheel repaint turns
 * _steer into _hover, and CloseWheel returns _hover. A second prefix makes Humanoid.StartAttack
 * fail for the local player while the wheel is open. Styles must run before any draw method, which
 * reads the scale, textures and styles it builds.
 */
using System.Collections.Generic;
using HarmonyLib;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Grimoire
{
    /// Skyrim-style top-left spell panel, radial chooser, and stick steering.
    /// Pure IMGUI; dark-glass plate with a gold edge.
    internal static class GrimoireHud
    {
        /// <summary>
        /// Gold marks the highlighted or castable state: the hover accent strip, the hovered wheel
        /// border, a ready cooldown gauge and the steering puck.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.78f, 0.38f);
        /// <summary>
        /// Panel is the translucent dark plate behind every box; PanelHi replaces it for the
        /// highlighted cycle row or wheel slot.
        /// </summary>
        private static readonly Color Panel = new Color(0.06f, 0.05f, 0.04f, 0.72f);
        private static readonly Color PanelHi = new Color(0.22f, 0.15f, 0.06f, 0.9f);
        /// <summary>
        /// Edge borders every plate, and on the wheel it also marks the book's currently selected
        /// slot.
        /// </summary>
        private static readonly Color Edge = new Color(0.55f, 0.4f, 0.2f, 0.9f);
        /// <summary>
        /// Dim is a tint multiplied into labels for inactive rows, empty slots, and the panel text
        /// when no magic weapon is held.
        /// </summary>
        private static readonly Color Dim = new Color(1f, 1f, 1f, 0.45f);

        /// <summary>
        /// Read by the Harmony prefixes below; while true, look input steers the wheel and the
        /// local player's attacks are refused.
        /// </summary>
        public static bool WheelOpen { get; private set; }
        /// <summary>
        /// The book whose inscribed spells the wheel shows; OnGUI uses it instead of the equipped
        /// book while the wheel is open.
        /// </summary>
        public static ItemDrop.ItemData WheelBook { get; private set; }

        public static void OpenWheel(ItemDrop.ItemData book)
        {
            WheelBook = book;
            WheelOpen = true;
            // Clearing the accumulator means each opening starts with nothing hovered until the
            // stick passes the deadzone again.
            _steer = Vector2.zero;
            _hover = -1;
        }

        /// Closes the wheel; returns the highlighted slot (-1 = none).
        public static int CloseWheel()
        {
            // A second close returns -1, so a repeated close cannot hand back the last choice
            // again.
            if (!WheelOpen) return -1;
            WheelOpen = false;
            WheelBook = null;
            // _hover is whatever DrawWheel last computed; it can point at a slot with no spell or
            // past the end of the inscribed list, and is returned as it is.
            int slot = _hover;
            _hover = -1;
            return slot;
        }

        /// <summary>
        /// Builds shared drawing resources lazily: the textures once, the three label styles again
        /// whenever the screen-height scale changes.
        /// </summary>
        private static void Styles()
        {
            if (_white == null)
            {
                _white = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
                _ring = MakeRing(128);
            }
            // Scale is screen height over 1080, clamped: 1440 px gives about 1.33 (name font 23),
            // while 480 px gives 0.44, which is clamped up to 0.6.
            float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2.5f);
            // Styles are kept until the clamped scale actually changes, so a GUIStyle is not
            // rebuilt on every repaint.
            if (_name != null && Mathf.Approximately(scale, _scale)) return;
            _scale = scale;
            _name = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(17 * scale),
                fontStyle = FontStyle.Bold,
                richText = true,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false
            };
            // _small and _title copy _name, so rich text and no word wrap apply to all three.
            _small = new GUIStyle(_name) { fontSize = Mathf.RoundToInt(13 * scale), fontStyle = FontStyle.Normal };
            _title = new GUIStyle(_name) { alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>
        /// Produces a white disc whose alpha carries the shape, so GUI.color can tint it; it backs
        /// both the wheel backdrop and the puck.
        /// </summary>
        private static Texture2D MakeRing(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            // Clamp wrap keeps edge pixels from bleeding across when the texture is stretched.
            tex.wrapMode = TextureWrapMode.Clamp;
            float r = size * 0.5f;
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // d is the pixel centre's distance from the middle in radii: 0 at the centre, 1 at
                // the circle's edge, above 1 in the corners.
                float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(r, r)) / r;
                // The first factor stays 1 up to d = 11/12 and falls to 0 at d = 1, a thin fade at
                // the rim; the second fades from 0.85 at the centre to 0.35 at the rim, so d = 0.5
                // gives 0.6.
                float a = Mathf.Clamp01((1f - d) * 12f) * Mathf.Lerp(0.85f, 0.35f, d); // soft rim
                tex.SetPixel(x, y, new Color(1, 1, 1, a));
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws a solid rectangle by tinting the 1×1 white texture, then restores GUI.color so the
        /// caller's tint survives.
        /// </summary>
        private static void Fill(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = prev;
        }

        /// <summary>
        /// Fills the rect, then paints four edge strips of width w over its inside, so the border
        /// does not enlarge the rect.
        /// </summary>
        private static void Frame(Rect r, Color fill, Color edge, float w)
        {
            Fill(r, fill);
            Fill(new Rect(r.x, r.y, r.width, w), edge);
            Fill(new Rect(r.x, r.yMax - w, r.width, w), edge);
            Fill(new Rect(r.x, r.y, w, r.height), edge);
            Fill(new Rect(r.xMax - w, r.y, w, r.height), edge);
        }

        /// <summary>
        /// Returns the token unchanged until the game's Localization singleton exists.
        /// </summary>
        private static string L(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;

        public static void OnGUI()
        {
            // Everything here only draws, so layout and input passes are skipped.
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            try
            {
                // Any exception from the HUD lookup skips drawing for that frame.
                if (Hud.instance == null || Hud.IsUserHidden()) return;
            }
            catch { return; }        // menus that nulled the HUD mid-frame
            // Also hidden whenever GrimoireBook reports a blocking UI.
            if (GrimoireBook.UiBlocks()) return;

            // under cycle-cast the panel shows the wheel layout — one entry per
            // equipped grimoire plus its attached lone spells — with the
            // wheel-selected option lit and free/cooldown state per row.
            if (Controls.CycleCast.Enabled)
            {
                // A missing config entry counts as enabled. The early return means the wheel and
                // the single panel never draw while cycle-cast is on.
                if (MagicPlugin.GrimoirePanel == null || MagicPlugin.GrimoirePanel.Value)
                {
                    Styles();
                    DrawCycle(p);
                }
                return;
            }

            // While the wheel is open it shows the book it was opened with, even if another is
            // equipped now.
            ItemDrop.ItemData book = WheelOpen ? WheelBook : GrimoireBook.Equipped(p);
            GrimoireBook.Tier tier = GrimoireBook.TierOf(book);
            // A null tier means the item is not a grimoire tier, or there is no item.
            if (tier == null) return;
            Styles();
            List<string> list = GrimoireBook.Inscribed(book);
            int sel = GrimoireBook.SelectedSlot(book);

            // The wheel draws regardless of the panel setting; only the panel is switchable.
            if (WheelOpen) DrawWheel(tier, list, sel);
            else if (MagicPlugin.GrimoirePanel == null || MagicPlugin.GrimoirePanel.Value) DrawPanel(p, list, sel);
        }

        /// <summary>
        /// Shows only the selected spell: cast key and name, eitr cost or free-cast tag, slot
        /// position, and a cooldown bar.
        /// </summary>
        private static void DrawPanel(Player p, List<string> list, int sel)
        {
            // An empty book draws nothing, and so does a slot naming a spell SpellBook does not
            // know.
            if (list.Count == 0) return;
            Spell spell = SpellBook.Get(list[sel]);
            if (spell == null) return;

            float s = _scale;
            float width = 250 * s, height = 54 * s;
            // Position settings are fractions of the screen size; the defaults put the panel at
            // 1.2% across and 12.5% down, about (23, 135) on 1920×1080.
            float x = Screen.width * (MagicPlugin.GrimoirePanelX?.Value ?? 0.012f);
            float y = Screen.height * (MagicPlugin.GrimoirePanelY?.Value ?? 0.125f);
            // Clamping keeps the whole plate on screen when the fraction or the scale pushes it
            // past an edge.
            x = Mathf.Clamp(x, 0, Screen.width - width);
            y = Mathf.Clamp(y, 0, Screen.height - height);
            Rect r = new Rect(x, y, width, height);
            // Border width follows scale but never drops below one pixel.
            Frame(r, Panel, Edge, Mathf.Max(1f, s));

            float cd = GrimoireBook.CooldownLeft(spell);
            bool free = FreeCast.Ready(p);
            // Holding a magic weapon only decides whether the text is full-bright or dimmed, not
            // whether anything is drawn.
            bool magic = SpellBook.IsMagicWeapon(p.GetCurrentWeapon());

            // top line: bound key + name (dim when the wrong tool is equipped)
            string key = MagicPlugin.GrimoireCastKey != null ? MagicPlugin.GrimoireCastKey.Value.ToString() : "";
            Color prev = GUI.color;
            // The tint covers both labels and is restored after the cost line.
            GUI.color = magic ? Color.white : Dim;
            GUI.Label(new Rect(x + 8 * s, y + 4 * s, width - 16 * s, 24 * s),
                "<color=#ffc861>[" + key + "]</color> " + L(spell.Name), _name);

            // Free cast replaces the cost; otherwise eitr is rounded for display.
            string cost = free ? "<color=#9ef07a>" + L("$magic_hud_free") + "</color>"
                               : Mathf.RoundToInt(spell.Eitr) + " " + L("$magic_hud_eitr");
            // The slot counter is 1-based and only shown when there is more than one spell, e.g.
            // "3/5".
            if (list.Count > 1) cost += "   " + (sel + 1) + "/" + list.Count;
            GUI.Label(new Rect(x + 8 * s, y + 26 * s, width - 16 * s, 18 * s), cost, _small);
            GUI.color = prev;

            // cooldown gauge: filling bar, gold when castable
            Rect gauge = new Rect(x + 3 * s, y + height - 7 * s, width - 6 * s, 4 * s);
            Fill(gauge, new Color(0, 0, 0, 0.5f));
            // Fraction of the cooldown elapsed: GrimoireCooldown 10 with 4 seconds left gives 0.6,
            // a 60% bar; a spell without a cooldown shows a full bar.
            float frac = spell.GrimoireCooldown > 0 ? 1f - cd / spell.GrimoireCooldown : 1f;
            // The bar is blue while cooling down and gold once cd reaches zero.
            Fill(new Rect(gauge.x, gauge.y, gauge.width * Mathf.Clamp01(frac), gauge.height),
                cd > 0 ? new Color(0.45f, 0.62f, 1f, 0.9f) : Gold);
        }

        /// <summary>
        /// Lists every cycle-cast option as a row, highlighting the one CycleCast.Active picks for
        /// the held weapon.
        /// </summary>
        private static void DrawCycle(Player p)
        {
            List<Controls.CycleCast.Option> opts = Controls.CycleCast.Options(p, out ItemDrop.ItemData weapon);
            if (opts.Count == 0) return;
            int active = Controls.CycleCast.Active(opts, weapon);

            float s = _scale;
            float width = 250 * s, rowH = 26 * s, headerH = 22 * s;
            // Height grows with the option count: header 22, rows of 26 each, 8 padding, so three
            // options at scale 1 make a 108-pixel plate.
            float height = headerH + rowH * opts.Count + 8 * s;
            float x = Screen.width * (MagicPlugin.GrimoirePanelX?.Value ?? 0.012f);
            float y = Screen.height * (MagicPlugin.GrimoirePanelY?.Value ?? 0.125f);
            x = Mathf.Clamp(x, 0, Screen.width - width);
            y = Mathf.Clamp(y, 0, Screen.height - height);
            Frame(new Rect(x, y, width, height), Panel, Edge, Mathf.Max(1f, s));

            string key = MagicPlugin.CycleKey != null ? MagicPlugin.CycleKey.Value.ToString() : "";
            // The cycle-key hint shows only when there is something to cycle to.
            if (opts.Count > 1)
                GUI.Label(new Rect(x + 8 * s, y + 2 * s, width - 16 * s, headerH),
                    "<color=#ffc861>[" + key + "]</color> <color=#ffffffa0>" + L("$magic_cycle_hint") + "</color>", _small);

            bool free = FreeCast.Ready(p);
            Color prev = GUI.color;
            for (int i = 0; i < opts.Count; i++)
            {
                Controls.CycleCast.Option o = opts[i];
                // Rows start below the header even when the header is not drawn.
                Rect row = new Rect(x + 4 * s, y + headerH + i * rowH, width - 8 * s, rowH - 2 * s);
                bool hover = i == active;
                // The active row gets the raised plate plus a gold strip on its left edge.
                if (hover) { Fill(row, PanelHi); Fill(new Rect(row.x, row.y, 3 * s, row.height), Gold); }

                string tag = o.Kind == Controls.CycleCast.Kind.Grimoire
                    ? "<color=#c9a46a>" + L("$magic_cycle_grimoire") + ":</color> " : "";
                string state = "";
                if (o.Spell != null)
                {
                    // Only grimoire entries report a cooldown; other kinds are treated as ready.
                    float cd = o.Kind == Controls.CycleCast.Kind.Grimoire ? GrimoireBook.CooldownLeft(o.Spell) : 0f;
                    // Priority is cooldown seconds, then the free-cast tag, then rounded eitr
                    // cost; options without a spell show no state.
                    state = cd > 0 ? "<color=#8fb0ff>" + cd.ToString("0.0") + "s</color>"
                          : free ? "<color=#9ef07a>" + L("$magic_hud_free") + "</color>"
                          : Mathf.RoundToInt(o.Spell.Eitr) + " " + L("$magic_hud_eitr");
                }
                GUI.color = hover ? Color.white : Dim;
                // The name column leaves 80 scaled pixels on the right for the right-aligned state
                // column.
                GUI.Label(new Rect(row.x + 9 * s, row.y, row.width - 80 * s, row.height), tag + L(o.Name), hover ? _name : _small);
                GUI.Label(new Rect(row.xMax - 78 * s, row.y, 74 * s, row.height), state,
                    new GUIStyle(_small) { alignment = TextAnchor.MiddleRight });
                GUI.color = prev;
            }
        }

        /// <summary>
        /// Lays slots on a circle clockwise from the top, maps the steering vector to a hovered
        /// slot, and draws the header, slot boxes and puck.
        /// </summary>
        private static void DrawWheel(GrimoireBook.Tier tier, List<string> list, int sel)
        {
            // At least one slot keeps the slot-angle division valid.
            int slots = Mathf.Max(1, tier.Slots);
            float s = _scale;
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            // Radius grows with slot count so boxes spread out: 120 for up to two slots, 150 up to
            // four, 175 beyond, times scale.
            float radius = (slots <= 2 ? 120 : slots <= 4 ? 150 : 175) * s;
            float boxW = 200 * s, boxH = 50 * s;   // wide enough for "<name> (active)"

            // hovered slot from stick direction (clockwise from top)
            _hover = -1;
            // Below the deadzone nothing is hovered, so a resting stick selects nothing.
            if (_steer.magnitude >= SteerDeadzone)
            {
                // Atan2(x, y) measures the angle from straight up toward the right, matching the
                // slot layout.
                float ang = Mathf.Atan2(_steer.x, _steer.y) * Mathf.Rad2Deg;
                if (ang < 0) ang += 360;
                // Rounding centres each slot's sector on its box. With four slots, steer (5, 0)
                // gives 90°, slot 1; 350° gives 3.89, which rounds to 4 and wraps to slot 0.
                _hover = Mathf.RoundToInt(ang / (360f / slots)) % slots;
            }

            // dim the world a little and draw the ring
            float ringPx = radius * 2 + boxW * 0.9f;
            // The backdrop is the ring texture tinted black, sized to the circle plus most of a
            // box width: 480 px for four slots at scale 1.
            Color prev = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f);
            GUI.DrawTexture(new Rect(center.x - ringPx * 0.5f, center.y - ringPx * 0.5f, ringPx, ringPx), _ring);
            GUI.color = prev;

            // center header shows the highlighted spell
            string header = _hover >= 0 && _hover < list.Count && SpellBook.Get(list[_hover]) != null
                ? "<color=#ffc861>" + L(SpellBook.Get(list[_hover]).Name) + "</color>"
                : L("$magic_wheel_title");
            // The header names the hovered spell only when the hovered index holds a known spell;
            // otherwise it shows the title.
            GUI.Label(new Rect(center.x - 160 * s, center.y - 26 * s, 320 * s, 28 * s), header, _title);
            GUI.Label(new Rect(center.x - 200 * s, center.y + 2 * s, 400 * s, 20 * s),
                "<color=#ffffffa0>" + L("$magic_wheel_hint") + "</color>", new GUIStyle(_small) { alignment = TextAnchor.MiddleCenter });

            for (int i = 0; i < slots; i++)
            {
                float ang = i * (360f / slots) * Mathf.Deg2Rad;
                // Sine for x and negative cosine for y put slot 0 at the top and advance
                // clockwise, since screen y grows downward.
                Vector2 pos = new Vector2(center.x + Mathf.Sin(ang) * radius, center.y - Mathf.Cos(ang) * radius);
                Rect box = new Rect(pos.x - boxW * 0.5f, pos.y - boxH * 0.5f, boxW, boxH);
                // Slots beyond the inscribed list are drawn as empty placeholders up to the tier's
                // capacity.
                Spell spell = i < list.Count ? SpellBook.Get(list[i]) : null;
                // The hover highlight needs a spell, so an empty hovered slot looks unhovered.
                bool hover = i == _hover && spell != null;

                // Border priority: gold at double width when hovered, Edge for the book's selected
                // slot, a muted brown otherwise.
                Frame(box, hover ? PanelHi : Panel, hover ? Gold : (i == sel && spell != null) ? Edge : new Color(0.30f, 0.25f, 0.20f, 0.8f),
                    Mathf.Max(1f, (hover ? 2f : 1f) * s));

                if (spell == null)
                {
                    GUI.color = Dim;
                    GUI.Label(new Rect(box.x + 10 * s, box.y, box.width - 20 * s, box.height), (i + 1) + ". " + L("$magic_grimoire_empty"), _small);
                    GUI.color = prev;
                }
                else
                {
                    float cd = GrimoireBook.CooldownLeft(spell);
                    GUI.Label(new Rect(box.x + 10 * s, box.y + 3 * s, box.width - 20 * s, 24 * s),
                        (i + 1) + ". " + L(spell.Name), _name);
                    // Each slot shows rounded eitr cost, the remaining cooldown if any, and a tag
                    // on the currently selected slot.
                    string info = Mathf.RoundToInt(spell.Eitr) + " " + L("$magic_hud_eitr");
                    if (cd > 0) info += "   <color=#8fb0ff>" + cd.ToString("0.0") + "s</color>";
                    if (i == sel) info += "   <color=#ffc861>" + L("$magic_hud_selected") + "</color>";
                    GUI.Label(new Rect(box.x + 10 * s, box.y + 25 * s, box.width - 20 * s, 18 * s), info, _small);
                }
            }

            // steering puck
            if (_steer.sqrMagnitude > 0.01f)
            {
                // Drawn once the accumulator's length exceeds 0.1. Dividing by SteerMax maps it
                // into the unit disc, and the puck sits up to 55% of the radius from the centre,
                // with y flipped for screen space.
                Vector2 dot = _steer / SteerMax;
                Vector2 p = new Vector2(center.x + dot.x * radius * 0.55f, center.y - dot.y * radius * 0.55f);
                float ds = 10 * s;
                GUI.color = Gold;
                // The puck reuses the ring texture at 10 scaled pixels, tinted gold.
                GUI.DrawTexture(new Rect(p.x - ds * 0.5f, p.y - ds * 0.5f, ds, ds), _ring);
                GUI.color = prev;
            }
        }

        // ------------------------------------------------------------------
        // stick steering + no-attack patches
        // ------------------------------------------------------------------
        private static Vector2 _steer;
        /// <summary>
        /// Index of the hovered wheel slot, -1 for none; written by DrawWheel and read by
        /// CloseWheel.
        /// </summary>
        private static int _hover = -1;
        /// <summary>
        /// Scale last applied by Styles; the draw methods size everything by it.
        /// </summary>
        private static float _scale = 1f;
        /// <summary>
        /// The steering accumulator is capped at this length in look-input units; the deadzone is a
        /// quarter of it.
        /// </summary>
        private const float SteerMax = 14f;
        private const float SteerDeadzone = 3.5f;

        /// <summary>
        /// 1×1 white texture that Fill tints for every solid shape.
        /// </summary>
        private static Texture2D _white;
        private static Texture2D _ring;
        private static GUIStyle _name, _small, _title;

        /// <summary>
        /// While the wheel is open the stick moves the wheel instead of the
        /// camera: SetMouseLook(dir) → accumulate, cap, and zero.
        /// </summary>
        [HarmonyPatch]
        private static class SteerWheel
        {
            /// <summary>
            /// Looks up SetMouseLook(Vector2) by name and signature so the patch can be skipped if
            /// it is absent.
            /// </summary>
            private static System.Reflection.MethodBase Target()
            {
                return AccessTools.Method(typeof(Player), "SetMouseLook",
                    new System.Type[] { typeof(Vector2) });
            }

            /// <summary>
            /// Harmony's Prepare returning false skips this patch instead of failing at startup.
            /// </summary>
            private static bool Prepare() { return Target() != null; }
            private static System.Reflection.MethodBase TargetMethod() { return Target(); }

            /// <summary>
            /// __0 is SetMouseLook's first argument, the look delta.
            /// </summary>
            private static void Prefix(Player __instance, ref Vector2 __0)
            {
                if (!WheelOpen || __instance != Player.m_localPlayer) return;
                // Deltas add up across frames, so the stick direction builds up rather than having
                // to be held exactly.
                _steer += __0;
                // Example: an accumulated (12, 9) has length 15 and is rescaled to length 14,
                // giving (11.2, 8.4).
                if (_steer.magnitude > SteerMax) _steer = _steer.normalized * SteerMax;
                // Zeroing the argument lets the original still run, but with no camera turn.
                __0 = Vector2.zero;
            }
        }

        /// <summary>
        /// StartAttack refuses while the wheel is open, so the click does
        /// nothing else.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        private static class NoAttackWhileChoosing
        {
            private static bool Prefix(Humanoid __instance, ref bool __result)
            {
                // Other characters, or a closed wheel, fall through to the original StartAttack.
                if (!WheelOpen || __instance != Player.m_localPlayer) return true;
                __result = false;
                // Skipping the original with __result false reports the attack as not started.
                return false;
            }
        }
    }
}
