using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Util
{
    /// <summary>
    /// The vanilla look of an armour set: each piece borrows the worn look of a game piece, recoloured into
    /// the set's palette, instead of the mod's own models.
    /// </summary>
    internal static class ArmorVisuals
    {
        private static readonly Dictionary<string, ConfigEntry<bool>> Entries = new Dictionary<string, ConfigEntry<bool>>();

        /// <summary>The set's VanillaLook setting; piecesText names the game pieces it borrows.</summary>
        public static bool UseVanilla(string setName, bool defaultOn, string piecesText)
        {
            if (!Entries.TryGetValue(setName, out var e))
                Entries[setName] = e = Cfg.B("Visuals", setName + "VanillaLook", defaultOn,
                    "The " + setName + " armour wears recoloured vanilla gear (" + piecesText + ") instead of its own models.",
                    false, true);
            return e.Value;
        }

        /// <summary>
        /// The first game prefab of looks ("A|B") that exists lends the item its worn model ("attach" for a
        /// helmet, the "attach_skin" modules for a body piece), its body armour material and its icons, all
        /// recoloured with the palette. False, with the note logged, when none of them exists.
        /// </summary>
        public static bool Apply(CustomItem item, string looks, VanillaRecolor.Palette palette, bool helmet, string fallbackNote)
        {
            GameObject prefab = item?.ItemPrefab;
            if (prefab == null || palette == null) return false;
            string name = (looks ?? "").Split('|').Select(s => s.Trim()).FirstOrDefault(s => s.Length > 0 && Find(s) != null);
            if (name == null)
            {
                Log.Warn(prefab.name + ": no vanilla look among '" + looks + "', " + fallbackNote);
                return false;
            }
            GameObject src = Find(name);
            VanillaRecolor.Profile profile = VanillaRecolor.ProfileFor(name);
            bool Worn(Transform t) => helmet ? t.name == "attach" : t.name.StartsWith("attach_skin");
            List<Transform> lent = src.transform.Cast<Transform>().Where(Worn).ToList();
            if (lent.Count > 0)
            {
                foreach (Transform own in prefab.transform.Cast<Transform>().Where(Worn).ToList())
                    Object.DestroyImmediate(own.gameObject);
                foreach (Transform t in lent)
                {
                    GameObject copy = Object.Instantiate(t.gameObject, prefab.transform);
                    copy.name = t.name;
                    copy.transform.localPosition = t.localPosition;
                    copy.transform.localRotation = t.localRotation;
                    copy.transform.localScale = t.localScale;
                }
            }
            ItemDrop.ItemData.SharedData to = item.ItemDrop.m_itemData.m_shared;
            ItemDrop.ItemData.SharedData from = src.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (from != null)
            {
                if (!helmet) to.m_armorMaterial = VanillaRecolor.Paint(from.m_armorMaterial, palette, profile);
                if (from.m_icons != null && from.m_icons.Length > 0) to.m_icons = (Sprite[])from.m_icons.Clone();
            }
            VanillaRecolor.ApplyRenderers(prefab.transform, palette, profile);
            VanillaRecolor.Icons(to, palette, profile);
            Log.Verbose(prefab.name + ": wears " + name + " recoloured " + palette.Name + " (" + profile.Name + ", "
                + lent.Count + " worn model part(s))");
            return true;
        }

        private static GameObject Find(string name)
        {
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (go == null && ObjectDB.instance != null) go = ObjectDB.instance.GetItemPrefab(name);
            return go;
        }
    }
}
