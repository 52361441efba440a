// Stand-in for Jotunn (Jotunn.Entities): the custom items, pieces, effects, vegetation, texts and console commands a mod hands to the managers.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomRecipe Recipe { get; set; }
        internal ItemConfig Config { get; }

        /// <summary>A clone of <paramref name="basePrefabName"/> named <paramref name="name"/>, with the config's texts and recipe.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            Config = itemConfig ?? new ItemConfig();
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null) return;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null) return;
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            Config.Apply(ItemPrefab);
            Recipe recipe = Config.GetRecipe(ItemDrop);
            if (recipe != null) Recipe = new CustomRecipe(recipe, Config.Requirements, Config.CraftingStation);
        }

        public override string ToString() => ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
    }

    public class CustomRecipe
    {
        public Recipe Recipe { get; }
        internal RequirementConfig[] Requirements { get; }
        internal string CraftingStation { get; }

        internal CustomRecipe(Recipe recipe, RequirementConfig[] requirements, string craftingStation)
        {
            Recipe = recipe; Requirements = requirements; CraftingStation = craftingStation;
        }

        /// <summary>Looks up the items and the station that were not there when the recipe was made.</summary>
        internal void Resolve()
        {
            if (Recipe == null) return;
            RequirementConfig.Resolve(Recipe.m_resources, Requirements, Recipe.name);
            if (Recipe.m_craftingStation == null && !string.IsNullOrEmpty(CraftingStation))
            {
                Recipe.m_craftingStation = RequirementConfig.FindStation(CraftingStation);
                if (Recipe.m_craftingStation == null) Logger.LogWarning("Crafting station " + CraftingStation + " of " + Recipe.name + " not found");
            }
        }
    }

    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; set; }
        internal PieceConfig Config { get; }

        /// <summary>
        /// The fixReference flag is ignored in this stub, unlike Jotunn, where it asks for mock
        /// references in the prefab to be resolved.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Config = pieceConfig ?? new PieceConfig();
            PieceTable = Config.PieceTable;
            Piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
            if (Piece != null) Config.Apply(piecePrefab);
        }

        internal void Resolve()
        {
            RequirementConfig.Resolve(Piece.m_resources, Config.Requirements, PiecePrefab.name);
            if (Piece.m_craftingStation == null && !string.IsNullOrEmpty(Config.CraftingStation))
                Piece.m_craftingStation = RequirementConfig.FindStation(Config.CraftingStation);
        }

        public override string ToString() => PiecePrefab != null ? PiecePrefab.name : "(no prefab)";
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        /// <summary>
        /// The fixReference flag is ignored here, unlike Jotunn, where it asks for mock references
        /// to be resolved.
        /// </summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        public override string ToString() => StatusEffect != null ? StatusEffect.name : "(no effect)";
    }

    public class CustomVegetation
    {
        public GameObject Prefab { get; }
        public ZoneSystem.ZoneVegetation Vegetation { get; }
        public string Name => Prefab != null ? Prefab.name : null;

        /// <summary>
        /// The fixReference flag is ignored here, unlike Jotunn, where it asks for mock references
        /// in the prefab to be resolved.
        /// </summary>
        public CustomVegetation(GameObject prefab, bool fixReference, VegetationConfig config)
        {
            Prefab = prefab;
            if (prefab != null) Vegetation = (config ?? new VegetationConfig()).ToVegetation(prefab);
        }
    }

    /// <summary>A mod's texts per language; the game gets those of its current language (English underneath).</summary>
    public class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Map = new();

        public void AddTranslation(string language, Dictionary<string, string> localization)
        {
            if (string.IsNullOrEmpty(language) || localization == null) return;
            if (!Map.TryGetValue(language, out var words)) Map[language] = words = new Dictionary<string, string>();
            foreach (var kv in localization) words[kv.Key.TrimStart('$')] = kv.Value;
            LocalizationManager.Instance.Feed(this);
        }

    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool IsSecret => false;
        public virtual bool OnlyServer => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
