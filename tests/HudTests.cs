/*
 * Covers Grimoire text and drawing: item tooltips, the selected-spell panel, the Cycle spell list
 * and where spells leave the wand. Tooltips are captured by running a "tooltip" line and stripping
 * tags from what it prints. Hud advances one frame and copies what was drawn. A fake UtilitySlots
 * class in the other mod's namespace lets a test list a worn book that GrimoireBook finds by name.
 * PovReset clears Balance's private caches so a Path of Valheiman config file written during a
 * test is read.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using TelneNia.Grimoire;
using TelneNia.Spells;
using UnityEngine;
using Xunit;
using static Tests.GrimoireTests;

namespace PassiveTree.Gear
{
    /// <summary>A fake of the other mod's extra utility slots that GrimoireBook looks up by name.</summary>
    public static class UtilitySlots
    {
        /// <summary>
        /// Static and shared by every test; the test that adds a book clears it in its finally
        /// block.
        /// </summary>
        public static readonly List<ItemDrop.ItemData> Items = new();
        /// <summary>
        /// Ignores the player and returns the same list for anyone.
        /// </summary>
        public static IEnumerable<ItemDrop.ItemData> Worn(Player p) => Items;
    }
}

namespace Tests
{
    public class HudTests
    {
        private static string Tooltip(string item)
        {
            int m = Game.Mark();
            Game.Run("tooltip " + item);
            // Takes only what the tooltip line printed after the mark, with markup removed.
            return Plain(Game.Printed(m));
        }

        private static List<(Rect rect, string text)> Hud()
        {
            // Runs one frame so the drawn list reflects the current state.
            Game.S.Frames(1);
            return GUI.Drawn.ToList();
        }

        // Balance caches what it read of Path of Valheiman; forget it so the file is read again.
        private static void PovReset()
        {
            const BindingFlags F = BindingFlags.Static | BindingFlags.NonPublic;
            var b = typeof(Balance);
            // Clears every cached field and both dictionaries, so nothing read before the test
            // survives.
            b.GetField("_povLoaded", F).SetValue(null, null);
            b.GetField("_pov", F).SetValue(null, null);
            b.GetField("_fileRead", F).SetValue(null, System.DateTime.MinValue);
            ((IDictionary)b.GetField("ValueCache", F).GetValue(null)).Clear();
            ((IDictionary)b.GetField("FileCache", F).GetValue(null)).Clear();
        }

        [Fact]
        public void BookInAnotherModsSlot_CountsForRegenInscribingAndCasting() => Direct(() =>
        {
            // The book is given but never equipped. It counts only because the fake slot list
            // carries it.
            var p = Start();
            Game.Run("give MagicGrimoire4");
            var book = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "MagicGrimoire4");
            PassiveTree.Gear.UtilitySlots.Items.Add(book);
            try
            {
                Game.Wait(0.6f);
                Assert.False(book.m_equipped);
                Assert.Same(book, GrimoireBook.Equipped(p));
                // Tier 4 regen of 0.25 applies even though the book's m_equipped flag is false.
                Assert.Equal(0.25f, p.GetEquipmentEitrRegenModifier(), 3);
                Game.Run("give MagicPageGraveTide", "use MagicPageGraveTide");
                Assert.Equal(new[] { "swamp_gravetide" }, GrimoireBook.Inscribed(book));
                Game.Equip("MagicBogtideStaff");
                Game.Run("tap G");
                // The cast from the listed book paid 26 of 200, leaving 174.
                Assert.Equal(174f, p.GetEitr(), 2);
            }
            finally { PassiveTree.Gear.UtilitySlots.Items.Clear(); Game.Wait(0.6f); }
        });

        [Fact]
        public void SpellNumbersInWeaponAndPageTooltips()
        {
            var p = Game.Fresh();
            Game.Run("give MagicBogtideStaff");
            string staff = Tooltip("MagicBogtideStaff");
            Assert.Contains("Primary, Grave Tide: 26 eitr, 26 blunt wave (10 m), Soaked 6 s, 8 s Grimoire cooldown", staff);
            Assert.Contains("Secondary, Rot Bloom: 32 eitr, totem for 20 s, every 1.5 s pulls with 2 blunt + 3 poison, 25 s Grimoire cooldown", staff);
            Assert.Contains("\nBramble Dart: 5 eitr, 9 pierce hit, then a 2.5 m burst of 6 slash + 4 pierce and 3 bleed/s for 4 s", Tooltip("MagicDawnfeatherWand"));
            string pov = Path.Combine(BepInEx.Paths.ConfigPath, "ts2.PathOfValheiman.cfg");
            // Writes a Path of Valheiman file with Swamp health ×4 and Meadows ×2.25.
            File.WriteAllText(pov, "[Difficulty]\nSwamp health multiplier = 4\nMeadows health multiplier = 2.25\n");
            try
            {
                PovReset();
                Game.Run("config Balance Profile POV");
                // The asserted numbers equal the base ones times the square root of the
                // multiplier: 26 × 2 = 52 for Swamp, and 6 × 1.5 = 9 and 4 × 1.5 = 6 for Meadows.
                Assert.Contains("Primary, Grave Tide: 26 eitr, 52 blunt wave (10 m)", Tooltip("MagicBogtideStaff"));
                Assert.Contains("burst of 9 slash + 6 pierce and 3 bleed/s", Tooltip("MagicDawnfeatherWand"));
            }
            finally { Game.Run("config Balance Profile Auto"); File.Delete(pov); PovReset(); Balance.Register(); TelneNia.Cfg.ApplyAll(); }

            // With Mistfed active, the page tooltip lists Grave Tide at 23 eitr instead of 26. The
            // page text is passed as the failure message.
            p.GetSEMan().AddStatusEffect(TelneNia.Biomes.Mistlands.Mistlands.Mistfed.NameHash());
            string page = Tooltip("MagicPageGraveTide");
            Assert.True(page.Contains("\nGrave Tide: 23 eitr, 26 blunt wave"), page);
        }

        [Fact]
        public void GrimoireTooltip_PassiveSlotsSelectionAndKeyHint()
        {
            Game.Fresh();
            var book = Game.Equip("MagicGrimoire3");
            Game.Run("give MagicPageGraveTide", "use MagicPageGraveTide", "give MagicPageRotBloom", "use MagicPageRotBloom");
            // Selecting slot 1 marks Rot Bloom, the second line, as selected.
            GrimoireBook.SetSelected(book, 1);
            string tip = Tooltip("MagicGrimoire3");
            Assert.Contains("When one of your spells kills a foe, you heal a little.\nSpell slots: 2\n  1. Grave Tide\n  2. Rot Bloom (selected)\n"
                            + "[G] Tap to cast the selected spell, hold to choose", tip);

            Game.Run("unequip MagicGrimoire3");
            Game.Equip("MagicGrimoire5");
            Game.Run("give MagicPageGraveTide", "use MagicPageGraveTide");
            // Tier 5 lists 3 slots and shows unfilled ones as "(empty)".
            Assert.Contains("Spell slots: 3\n  1. Grave Tide\n  2. (empty)\n  3. (empty)\n", Tooltip("MagicGrimoire5"));
        }

        [Fact]
        public void SelectedSpellPanel_DirectScheme() => Direct(() =>
        {
            Start();
            Game.Equip("MagicGrimoire3");
            Game.Run("give MagicPageGraveTide", "use MagicPageGraveTide", "give MagicPageRotBloom", "use MagicPageRotBloom");
            Game.Equip("MagicBogtideStaff");
            var drawn = Hud();
            var name = drawn.First(d => d.text == "[G] Grave Tide");
            // "1/2" is the selected slot out of the inscribed count.
            Assert.Contains(drawn, d => d.text == "26 eitr   1/2");
            // The panel is placed at a screen fraction from config plus an offset of 8 px in x and
            // 4 px in y.
            Assert.Equal(Screen.width * TelneNia.MagicPlugin.GrimoirePanelX.Value + 8f, name.rect.x, 1);
            Assert.Equal(Screen.height * TelneNia.MagicPlugin.GrimoirePanelY.Value + 4f, name.rect.y, 1);

            // Hiding the HUD hides the panel too; the flag is reset in finally.
            global::Hud.instance.m_userHidden = true;
            try { Assert.DoesNotContain(Hud(), d => d.text == "[G] Grave Tide"); }
            finally { global::Hud.instance.m_userHidden = false; }
            Game.Run("config Grimoire ShowSpellPanel false");
            try { Assert.DoesNotContain(Hud(), d => d.text == "[G] Grave Tide"); }
            finally { Game.Run("config Grimoire ShowSpellPanel true"); }
        });

        [Fact]
        public void CycleSchemeSpellList_WeaponAndGrimoireRows()
        {
            Start();
            Game.Equip("MagicGrimoire3");
            Game.Run("give MagicPageHivecall", "use MagicPageHivecall");
            Game.Equip("MagicBogtideStaff");
            int hive = Mathf.RoundToInt(SpellBook.Get("meadows_hivecall").Eitr);
            var texts = Hud().Select(d => d.text).ToList();
            // The seven entries after the header are name and cost pairs for the primary, the
            // secondary and the inscribed grimoire spell.
            Assert.Equal(new[] { "[G] next spell", "Grave Tide", "26 eitr", "Rot Bloom", "32 eitr", "Grimoire: Hivecall", hive + " eitr" },
                texts.SkipWhile(t => t != "[G] next spell").Take(7));
            try
            {
                int m = Game.Mark();
                Game.Run("tap G", "tap G");
                Assert.Contains("Active spell: Hivecall", Game.Printed(m));
                Game.Run("key Mouse0 down", "wait 0.1", "key Mouse0 up", "wait 0.5");
                // After the cast, the row below Hivecall shows the remaining cooldown, for example
                // "7.9s".
                Assert.Matches(@"^[78]\.\ds$", Hud().Select(d => d.text).SkipWhile(t => t != "Grimoire: Hivecall").ElementAt(1));
            }
            finally { Game.Run("tap G"); }
        }

        [Fact]
        public void SpellsLeaveFromTheWandTip() => Direct(() =>
        {
            var p = Start();
            Game.Equip("MagicGrimoire3");
            Game.Run("give MagicPageGraveTide", "use MagicPageGraveTide");
            Game.Equip("MagicBogtideStaff");
            Game.Wait(0.1f);
            Vector3 tip = p.GetComponentsInChildren<Transform>(true).First(t => t.name == "MagicTip").position;
            // The tip must differ from the point 0.6 m up and 1.5 m forward, so matching the tip
            // below does not pass merely by matching that point.
            Assert.True((tip - (p.transform.position + Vector3.up * 0.6f + p.transform.forward * 1.5f)).magnitude > 0.1f);
            var origins = new List<Vector3>();
            System.Action<Humanoid, Spell, Vector3> seen = (c, s, o) => origins.Add(o);
            SpellBook.OnCast += seen;
            try
            {
                // Two casts, the staff's primary and then a grimoire tap 1 s later, are each
                // recorded through OnCast, which is unsubscribed in finally.
                Game.Run("key Mouse0 down", "wait 0.1", "key Mouse0 up", "wait 1", "tap G");
            }
            finally { SpellBook.OnCast -= seen; }
            Assert.Equal(2, origins.Count);
            // Both origins must lie within 1 cm of the tip.
            Assert.All(origins, o => Assert.True((o - tip).magnitude < 0.01f, o + " is not the tip " + tip));
        });
    }
}
