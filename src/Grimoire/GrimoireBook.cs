using TelneNia.Controls;
using TelneNia.Fx;
using TelneNia.Items;
using TelneNia.Spells;
using TelneNia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Grimoire
{
    // The Magic Grimoire: a book worn in the Utility slot that holds a tier-dependent number of spells.
    // Spells are inscribed by using a spell page while the book is worn; when the book is full the
    // oldest spell is replaced. The cast key fires the selected spell through the held wand; holding
    // the key opens a wheel to pick another inscribed spell.
    internal static class GrimoireBook
    {
        /// <summary>
        /// Kept in the item's custom data, so the list travels with the book.
        /// </summary>
        public const string DataKey     = "elridor_spells";         // comma-separated list of inscribed spell ids
        /// <summary>
        /// Stored as text and clamped to the inscribed count when read.
        /// </summary>
        public const string SelectedKey = "elridor_selected";       // index of the selected inscribed spell

        public const string Tier1 = "MagicGrimoire1";
        public const string Tier2 = "MagicGrimoire2";
        public const string Tier3 = "MagicGrimoire3";
        public const string Tier4 = "MagicGrimoire4";
        public const string Tier5 = "MagicGrimoire5";
        public const string Tier6 = "MagicGrimoire6";

        public class Tier
        {
            public string Prefab;
            public string Stem;             // decoration stem for the book model and icon
            public int Level;
            public int Slots;
            public float EitrRegen;         // added to your Eitr regeneration while it is worn
            public string Station;
            public int StationLevel = 1;
            public RequirementConfig[] Recipe;
            public float FreeCastAfter;
            public float KillHeal;
            public float KillHealFraction;
            public bool NoCastSlow;
            public float RefundShare = 1f;
            public float RefundChance;
            public float CooldownReduction;   // 0..1
            public string PassiveText;
            public Action<CustomItem> OnRegistered; // per-tier tweaks, run once the item is registered
            internal CustomItem Item;         // set once registered
        }

        private static readonly List<Tier> Tiers = new List<Tier>();
        private static readonly Dictionary<string, Tier> TierByName = new Dictionary<string, Tier>();
        private static readonly Dictionary<string, string> PageSpell = new Dictionary<string, string>();
        /// <summary>
        /// In memory only, so cooldowns reset when the game restarts.
        /// </summary>
        private static readonly Dictionary<string, float> NextCast = new Dictionary<string, float>();   // spell id -> earliest cast time
        /// <summary>
        /// Reads the game's private Utility-slot field directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> UtilityItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_utilityItem");

        // Pushes the tier's Eitr regen onto the registered item.
        public static void ApplyTier(Tier t)
        {
            // Does nothing before the tier is registered.
            if (t?.Item?.ItemDrop != null) t.Item.ItemDrop.m_itemData.m_shared.m_eitrRegenModifier = t.EitrRegen;
        }
        // The spell a page item inscribes.
        internal static string SpellOfPage(ItemDrop.ItemData item) =>
            item?.m_shared == null || !PageSpell.TryGetValue(item.m_shared.m_name, out var s) ? null : s;
        /// <summary>
        /// Tiers must be added before Register; later ones are never created.
        /// </summary>
        public static void AddTier(Tier t) => Tiers.Add(t);

        // Spell page: a consumable that, when used with a grimoire worn, inscribes its spell into it.
        public static CustomItem AddPage(string prefab, string spellId, string station, int stationLevel,
                                         RequirementConfig[] recipe, string iconFile)
        {
            var it = ItemKit.Clone(prefab, "LeatherScraps", station, stationLevel, recipe, s =>
            {
                s.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                s.m_maxStackSize = 10;
                s.m_weight = 0.1f;
                s.m_value = 0;
                s.m_food = 0;
                s.m_foodStamina = 0;
                s.m_foodEitr = 0;  // this is a scroll, not a dish
            });
            if (it == null) return null;

            // Decoration stem; a tinted placeholder only if the decoration assets are absent.
            if (!ModelSwap.ApplyRigid(it.ItemPrefab, "itm_spellpage",
                    new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true }))
                Placeholder.Tint(it.ItemPrefab.transform, new Color(0.96f, 0.88f, 0.66f), new Color(1f, 0.75f, 0.35f), 0.6f);
            // The page icon: the given icon file first, else the stem's default icon.
            if (!ModelSwap.SetIcon(it.ItemDrop, "itm_spellpage", iconFile))
                ModelSwap.SetIcon(it.ItemDrop, "itm_spellpage", null);

            // Pages are keyed by the shared item name, so two pages with the same name keep only
            // the last spell.
            PageSpell[it.ItemDrop.m_itemData.m_shared.m_name] = spellId;
            ItemKit.Add(it);
            return it;
        }

        public static void Register()
        {
            foreach (var t in Tiers)
            {
                var item = ItemKit.Clone(t.Prefab, "BeltStrength", t.Station, t.StationLevel, t.Recipe, s =>
                {
                    s.m_itemType = ItemDrop.ItemData.ItemType.Utility;  // wears in your Utility slot
                    s.m_equipStatusEffect = null;
                    s.m_eitrRegenModifier = t.EitrRegen;
                    s.m_weight = 1f;
                    s.m_maxQuality = 1;
                    // Clear the set inherited from the cloned item.
                    s.m_setName = "";
                    s.m_setSize = 0;
                    s.m_setStatusEffect = null;
                });
                // A failed clone skips the tier and leaves its Item null.
                if (item == null) continue;

                // Decoration stem per grimoire; tint only as a placeholder when the decoration
                // assets are absent.
                if (!ModelSwap.ApplyRigid(item.ItemPrefab, t.Stem,
                        new ModelSwap.Rigid { Parent = "", HideAll = true, ReplaceColliders = true }))
                    Placeholder.Tint(item.ItemPrefab.transform, new Color(0.55f, 0.36f, 0.2f), new Color(1f, 0.7f, 0.35f), 0.4f);
                ModelSwap.SetIcon(item.ItemDrop, t.Stem, null);

                // Tiers are found by item name, the same way pages are.
                TierByName[item.ItemDrop.m_itemData.m_shared.m_name] = t;
                ItemKit.Add(item);
                t.Item = item;
                ApplyTier(t);
                t.OnRegistered?.Invoke(item);
            }

            // Hooked once, after all tiers exist.
            SpellKills.Hook();
            EitrRefund.Hook();

            // The particles around every cast.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "grimoire_cast",
                VanillaFx = new[] { "vfx_Potion_eitr_minor" },
                VanillaSfx = new[] { "sfx_Potion_eitr_minor" },
                Life = 2f,
            });
            // And while you inscribe, which is not a cast at all.
            SpellFx.Define(new SpellFx.Def
            {
                Key = "grimoire_inscribe",
                VanillaFx = new[] { "vfx_creature_soothed" },
                VanillaSfx = new[] { "sfx_build_hammer_crystal" },
                Life = 2f,
            });
        }

        // ===== Equipped ===========================================================================
        internal static Tier TierOf(ItemDrop.ItemData item) =>
            item != null && TierByName.TryGetValue(item.m_shared.m_name, out var t) ? t : null;

        // The grimoire on you: the Utility item, or one worn through another mod's extra slots.
        // The answer for the latter sits in a short cache.
        static Player _cachePlayer; static ItemDrop.ItemData _cacheBook; static float _cacheUntil;
        public static ItemDrop.ItemData Equipped(Humanoid h)
        {
            if (h == null) return null;
            var u = UtilityItem(h);
            if (TierOf(u) != null) return u;
            // The extra-slot search applies to players only.
            if (!(h is Player p)) return null;
            // The cache is checked only after the Utility slot, so a book there is always seen at
            // once. Any other result, including none, is reused for up to 0.5 s.
            if (p == _cachePlayer && Time.time < _cacheUntil) return _cacheBook;

            ItemDrop.ItemData found = null;
            // Other mods' extra slots are searched before equipped inventory items.
            foreach (var it in PovWorn(p)) if (TierOf(it) != null) { found = it; break; }
            if (found == null && p.GetInventory() != null)
                foreach (var it in p.GetInventory().GetAllItems())
                    if (it.m_equipped && TierOf(it) != null) { found = it; break; }
            _cachePlayer = p; _cacheBook = found; _cacheUntil = Time.time + 0.5f;
            return found;
        }

        // Extra utility slots from other mods, looked up by name once; setups without them run unchanged.
        static System.Reflection.MethodInfo[] _povWorn;
        static IEnumerable<ItemDrop.ItemData> PovWorn(Player p)
        {
            // The lookup runs once. If neither type is present the array stays empty and is never
            // searched again.
            if (_povWorn == null)
            {
                var list = new List<System.Reflection.MethodInfo>();
                foreach (var name in new[] { "PassiveTree.Gear.UtilitySlots", "Valheiman.Api.Trinkets" })
                {
                    var t = AccessTools.TypeByName(name);
                    var m = t != null ? AccessTools.Method(t, "Worn", new[] { typeof(Player) }) : null;
                    // Only static methods are kept because they are invoked with no target.
                    if (m != null && m.IsStatic) list.Add(m);
                }
                _povWorn = list.ToArray();
            }
            var res = new List<ItemDrop.ItemData>();
            foreach (var m in _povWorn)
                try { if (m.Invoke(null, new object[] { p }) is IEnumerable<ItemDrop.ItemData> items)
                        foreach (var it in items) if (it != null) res.Add(it); }
                catch { }
            return res;
        }

        // ===== Inscribed spells ===================================================================
        public static List<string> Inscribed(ItemDrop.ItemData book)
        {
            // A null book or missing data gives an empty list, never null.
            if (book?.m_customData == null
                || !book.m_customData.TryGetValue(DataKey, out var csv) || string.IsNullOrEmpty(csv))
                return new List<string>();
            // Empty entries are dropped, so "a,,b" yields two spells. Spell ids must not contain
            // commas, since Save joins them with commas.
            return csv.Split(',').Where(x => x.Length > 0).ToList();
        }

        static void Save(ItemDrop.ItemData book, List<string> spells)
        {
            if (book.m_customData == null) book.m_customData = new Dictionary<string, string>();
            book.m_customData[DataKey] = string.Join(",", spells.ToArray());
        }

        public static int SelectedSlot(ItemDrop.ItemData book)
        {
            int n = Inscribed(book).Count;
            // A stored index past the end is clamped. For example, 5 with 3 spells gives 2. A
            // missing or unparsable value gives 0.
            if (n == 0) return 0;
            return book.m_customData != null
                && book.m_customData.TryGetValue(SelectedKey, out var s) && int.TryParse(s, out var slot)
                    ? Mathf.Clamp(slot, 0, n - 1) : 0;
        }

        internal static void SetSelected(ItemDrop.ItemData book, int slot)
        {
            // An out-of-range slot is ignored without a message.
            if (book == null || slot < 0 || slot >= Inscribed(book).Count) return;
            if (book.m_customData == null) book.m_customData = new Dictionary<string, string>();
            book.m_customData[SelectedKey] = slot.ToString();
        }

        // ===== Casting ============================================================================

        // Fires the given inscribed slot on the worn grimoire. Same path as the cast key.
        internal static void CastFromCycle(Player p, int slot)
        {
            var book = Equipped(p);
            if (book == null) { Msg(p, "$magic_need_grimoire_worn"); return; }
            CastSlot(p, book, slot);
        }

        static string _msgLast; static float _msgAt;
        static void Msg(Player p, string text)
        {
            // The same message is suppressed for 1.5 s, so repeated failed presses do not flood
            // the screen. A different message always shows.
            if (text == _msgLast && Time.time - _msgAt < 1.5f) return;
            _msgLast = text; _msgAt = Time.time;
            p.Message(MessageHud.MessageType.Center, text);
        }

        internal static void Select(Player p, ItemDrop.ItemData book, int slot)
        {
            var inscribed = Inscribed(book);
            var s = slot >= 0 && slot < inscribed.Count ? SpellBook.Get(inscribed[slot]) : null;
            if (s == null) return;
            if (book.m_customData == null) book.m_customData = new Dictionary<string, string>();
            book.m_customData[SelectedKey] = slot.ToString();
            p.Message(MessageHud.MessageType.TopLeft, "$magic_selected: " + s.Name);
        }

        /// <summary>
        /// A spell never cast has no entry and reports 0.
        /// </summary>
        public static float CooldownLeft(Spell spell) =>
            spell != null && NextCast.TryGetValue(spell.Id, out var t) ? Mathf.Max(0f, t - Time.time) : 0f;

        // Any game UI holding focus: the chat box, the console, text input, the menu, the inventory,
        // the map, the store.
        internal static bool UiBlocks()
        {
            try
            {
                // Any exception from these checks counts as no UI open.
                return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                    || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()
                    || Minimap.IsOpen() || StoreGui.IsVisible();
            }
            catch { }
            return false;
        }

        // The wheel opens only when the cast key is HELD past the hold delay. A quick
        // press fires the selected spell on release (hold 0 disables the wheel).
        static float _pressedAt = -1f;

        public static void UpdateInput()
        {
            var p = Player.m_localPlayer;
            var key = MagicPlugin.GrimoireCastKey;
            // While blocked, the press state is cleared and the wheel closed. A press begun before
            // a menu opened then never resolves into a cast afterwards.
            if (p == null || key == null || p.IsDead() || UiBlocks() || CycleCast.Enabled)
            { _pressedAt = -1f; GrimoireHud.CloseWheel(); return; }

            var shortcut = key.Value;
            // Defaults to a 0.25 s hold when the setting is missing.
            float hold = MagicPlugin.GrimoireWheelHold != null ? MagicPlugin.GrimoireWheelHold.Value : 0.25f;

            if (Keys.Down(shortcut))
            {
                // Returning before _pressedAt is set means the later release does nothing.
                if (hold <= 0f)   // wheel disabled: cast on press
                {
                    var book = Equipped(p);
                    if (book == null) { p.Message(MessageHud.MessageType.Center, "$magic_need_grimoire_worn"); return; }
                    CastSlot(p, book, SelectedSlot(book));
                    return;
                }
                _pressedAt = Time.time;
            }
            if (_pressedAt < 0f) return;              // idle frame

            bool held = Keys.Held(shortcut);
            // The wheel opens once per hold, only after the key has been down for the full hold
            // time.
            if (held && hold > 0f && !GrimoireHud.WheelOpen && Time.time - _pressedAt >= hold)
            {
                var book = Equipped(p);
                // The press is cleared so the coming release does not also try to cast.
                if (book == null) { _pressedAt = -1f; p.Message(MessageHud.MessageType.Center, "$magic_need_grimoire_worn"); return; }
                GrimoireHud.OpenWheel(book);
            }

            if (held) return;                          // still being pressed: nothing to resolve yet

            // Released. With the wheel open: select the segment it returns. Otherwise: cast.
            _pressedAt = -1f;
            if (GrimoireHud.WheelOpen)
            {
                // The selection goes to the book the wheel was opened for, not to a fresh Equipped
                // lookup.
                var book = GrimoireHud.WheelBook;
                int hover = GrimoireHud.CloseWheel();
                // Select ignores a hover index outside the inscribed list, so such a release
                // changes nothing.
                if (book != null) Select(p, book, hover);
                return;
            }
            var cur = Equipped(p);
            if (cur == null) { p.Message(MessageHud.MessageType.Center, "$magic_need_grimoire_worn"); return; }
            CastSlot(p, cur, SelectedSlot(cur));
        }

        static void CastSlot(Player p, ItemDrop.ItemData book, int slot)
        {
            var inscribed = Inscribed(book);
            if (slot >= inscribed.Count) { Msg(p, "$magic_no_inscribed"); return; }
            var spell = SpellBook.Get(inscribed[slot]);
            if (spell == null) return;

            var wand = p.GetCurrentWeapon();
            if (!SpellBook.IsMagicWeapon(wand)) { Msg(p, "$magic_need_wand"); return; }
            // These states cancel the cast silently, with no message and no cost.
            if (p.InAttack() || p.IsStaggering() || !p.CanMove() || p.InPlaceMode() || p.IsAttached()) return;

            // The cooldown is checked before any Eitr is spent, so a refused cast costs nothing.
            if (CooldownLeft(spell) > 0f) { Msg(p, "$magic_cooldown"); return; }
            // A free cast skips the Eitr check and cost.
            bool free = FreeCast.Ready(p);
            // The cost is worked out before the free-cast branch but only spent when the cast is
            // not free.
            float paid = SpellCost.Apply(p, spell.Eitr);
            if (!free && !p.HaveEitr(paid)) { Msg(p, "$magic_not_enough_eitr"); return; }

            if (free) FreeCast.Spend(p); else p.UseEitr(paid);
            FreeCast.MarkCombat();

            // The tier's cooldown reduction shortens the spell's grimoire cooldown.
            var tier = TierOf(book);
            // Values outside 0..1 are clamped, so a reduction of 1 or more gives no cooldown
            // rather than a next-cast time in the past.
            float cdr = tier != null ? Mathf.Clamp01(tier.CooldownReduction) : 0f;
            // Cooldowns are keyed by spell id in one static table, so they are shared by every
            // grimoire and are not stored on the item. For example, a 10 s grimoire cooldown with
            // a 0.25 reduction allows the next cast 7.5 s later.
            NextCast[spell.Id] = Time.time + spell.GrimoireCooldown * (1f - cdr);

            CastSteps.PlayCast(p, spell.Animation);

            // When no wand tip is found, the spell starts 0.6 ahead of and 0.35 above the body
            // centre.
            var origin = p.GetCenterPoint() + p.transform.forward * 0.6f + Vector3.up * 0.35f;
            var dir = p.GetLookDir();
            if (SpellBook.IsMagicWeapon(wand) && WeaponTip.TryGet(p, out var tipPos))
            {
                origin = tipPos;
                dir = p.GetAimDir(tipPos); // aim from the held wand tip so the projectile is not born inside the player.
            }
            SpellFx.Burst("grimoire_cast", origin, Quaternion.identity, 1f, 2f);

            SpellPatches.Cast(spell, p, wand, origin, dir, true);
        }

        // ===== Eitr regen from a grimoire worn outside the Utility slot ===========================
        [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
        static class PovEitrRegen
        {
            static void Postfix(Player __instance, ref float __result)
            {
                // The Utility item is already counted by the game; never count it twice.
                if (TierOf(UtilityItem(__instance)) != null) return;
                var book = TierOf(Equipped(__instance));
                if (book != null) __result += book.EitrRegen;
            }
        }

        // ===== Using a page inscribes its spell into the worn grimoire ============================
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
        static class UsePagePatch
        {
            static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
            {
                // Items that are not pages carry on with the game's own use.
                if (item == null || !PageSpell.TryGetValue(item.m_shared.m_name, out var spellId))
                    return true;
                // Only the local player inscribes.
                if (!(__instance is Player p) || p != Player.m_localPlayer) return false;

                var book = Equipped(p);
                if (book == null)
                {
                    p.Message(MessageHud.MessageType.Center, "$magic_need_grimoire");
                    return false;
                }
                var spell = SpellBook.Get(spellId);
                if (spell == null) return false;

                var learned = Inscribed(book);
                // A spell already inscribed is refused and the page is kept.
                if (learned.Contains(spellId))
                {
                    p.Message(MessageHud.MessageType.Center, "$magic_inscribed: " + spell.Name);
                    return false;
                }

                // Equipped only returns items with a tier, so TierOf is not null here. When full,
                // the oldest entry goes first: with 3 slots, [a,b,c] plus d becomes [b,c,d].
                int cap = TierOf(book).Slots;
                string dropped = null;
                if (learned.Count >= cap)
                {
                    dropped = learned[0];
                    learned.RemoveAt(0);
                }
                learned.Add(spellId);
                Save(book, learned);
                (inventory ?? p.GetInventory()).RemoveItem(item, 1);

                string msg = "$magic_inscribed: " + spell.Name;
                var old = SpellBook.Get(dropped);
                if (old != null) msg += " ($magic_replaced " + old.Name + ")";
                p.Message(MessageHud.MessageType.Center, msg);
                SpellFx.Burst("grimoire_inscribe", p.transform.position + Vector3.up, Quaternion.identity, 1f, 2f, p, Vector3.up);
                return false;   // the page is consumed above, so skip the item's own use
            }
        }

        // ===== Listing ============================================================================
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class TooltipPatch
        {
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                var t = TierOf(item);
                if (t == null) return;

                var sb = new System.Text.StringBuilder(__result);
                if (!string.IsNullOrEmpty(t.PassiveText)) sb.Append("\n<color=yellow>").Append(t.PassiveText).Append("</color>");
                sb.Append("\n$magic_grimoire_slots: <color=orange>").Append(t.Slots).Append("</color>");
                var inscribed = Inscribed(item);
                var sel = SelectedSlot(item);
                // One line per tier slot; slots not yet filled show as empty.
                for (int i = 0; i < t.Slots; i++)
                {
                    var s = i < inscribed.Count ? SpellBook.Get(inscribed[i]) : null;
                    sb.Append("\n  ").Append(i + 1).Append(". ").Append(
                        s != null ? "<color=yellow>" + s.Name + "</color>" : "$magic_grimoire_empty");
                    // The selected marker appears only when there is more than one spell to choose
                    // from.
                    if (s != null && i == sel && inscribed.Count > 1) sb.Append(" <color=orange>($magic_hud_selected)</color>");
                }
                // The key hint is shown only when the cast key has been set.
                if (MagicPlugin.GrimoireCastKey != null && Keys.Set(MagicPlugin.GrimoireCastKey.Value))
                    sb.Append("\n[<color=yellow>").Append(MagicPlugin.GrimoireCastKey.Value.ToString()).Append("</color>] $magic_grimoire_hint");
                __result = sb.ToString();
            }
        }
    }
}
