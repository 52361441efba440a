// Stand-in for Jotunn (Jotunn.Configs): the configs that turn into game items, recipes, pieces and vegetation.
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Configs
{
    public static class CraftingStations
    {
        public static string None => "";
        public static string Workbench => "piece_workbench";
        public static string Forge => "forge";
        public static string Stonecutter => "piece_stonecutter";
        public static string Cauldron => "piece_cauldron";
        public static string ArtisanTable => "piece_artisanstation";
        public static string BlackForge => "blackforge";
        public static string GaldrTable => "piece_magetable";
        public static string MeadKetill => "piece_MeadCauldron";
        public static string FoodPreparationTable => "piece_preptable";
    }

    public static class PieceTables
    {
        public static string Hammer => "_HammerPieceTable";
        public static string Cultivator => "_CultivatorPieceTable";
        public static string Hoe => "_HoePieceTable";
    }

    /// <summary>Read by settings windows; Jotunn syncs entries flagged <see cref="IsAdminOnly"/> from the server.</summary>
    public class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Only this flag is kept here; the real attribute class also has other settings such as
        /// order and visibility.
        /// </summary>
        public bool IsAdminOnly { get; set; }
    }

    public class RequirementConfig
    {
        public string Item { get; set; } = "";
        public int Amount { get; set; } = 1;
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }

        public RequirementConfig() { }

        public bool IsValid() => !string.IsNullOrEmpty(Item) && (Amount > 0 || AmountPerLevel > 0);

        /// <summary>The game requirement; its item is the game's prefab of that name, or null until that prefab exists.</summary>
        public Piece.Requirement GetRequirement() => new Piece.Requirement
        {
            m_resItem = FindItem(Item), m_amount = Amount, m_amountPerLevel = AmountPerLevel, m_recover = Recover,
        };

        internal static Piece.Requirement[] GetRequirements(RequirementConfig[] configs) =>
            (configs ?? new RequirementConfig[0]).Where(r => r != null && r.IsValid()).Select(r => r.GetRequirement()).ToArray();

        internal static ItemDrop FindItem(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            if (go == null) go = PrefabManager.Instance.GetPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>Fills the requirements whose item was not there yet when they were made.</summary>
        internal static void Resolve(Piece.Requirement[] res, RequirementConfig[] configs, string owner)
        {
            if (res == null || configs == null) return;
            var valid = configs.Where(r => r != null && r.IsValid()).ToArray();
            for (int i = 0; i < res.Length && i < valid.Length; i++)
            {
                if (res[i] == null || res[i].m_resItem != null) continue;
                res[i].m_resItem = FindItem(valid[i].Item);
                if (res[i].m_resItem == null) Logger.LogWarning("Requirement item " + valid[i].Item + " of " + owner + " not found");
            }
        }

        internal static CraftingStation FindStation(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            return go != null ? go.GetComponent<CraftingStation>() : null;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public int Amount { get; set; } = 1;
        public string CraftingStation { get; set; } = "";
        public int MinStationLevel { get; set; } = 1;
        public Sprite[] Icons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public Piece.Requirement[] GetRequirements() => RequirementConfig.GetRequirements(Requirements);

        /// <summary>Writes the texts and icons onto the item prefab's shared data.</summary>
        public void Apply(GameObject prefab)
        {
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (shared == null) return;
            if (!string.IsNullOrEmpty(Name)) shared.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons;
        }

        /// <summary>A recipe for the item, or null when no requirement is set.</summary>
        public Recipe GetRecipe(ItemDrop item)
        {
            if (item == null || Requirements == null || !Requirements.Any(r => r != null && r.IsValid())) return null;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_amount = Amount;
            recipe.m_enabled = Enabled;
            recipe.m_craftingStation = RequirementConfig.FindStation(CraftingStation);
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_resources = GetRequirements();
            return recipe;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; } = "";
        public string CraftingStation { get; set; } = "";
        public Sprite Icon { get; set; }
        public bool AllowedInDungeons { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public Piece.Requirement[] GetRequirements() => RequirementConfig.GetRequirements(Requirements);

        public void Apply(GameObject prefab)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null) return;
            if (!string.IsNullOrEmpty(Name)) piece.m_name = Name;
            if (!string.IsNullOrEmpty(Description)) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            piece.m_allowedInDungeons = AllowedInDungeons;
            if (!string.IsNullOrEmpty(CraftingStation)) piece.m_craftingStation = RequirementConfig.FindStation(CraftingStation);
            piece.m_resources = GetRequirements();
        }
    }

    public class VegetationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public float Min { get; set; }
        public float Max { get; set; } = 10f;
        public bool ForcePlacement { get; set; }
        public float ScaleMin { get; set; } = 1f;
        public float ScaleMax { get; set; } = 1f;
        public bool BlockCheck { get; set; } = true;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxAltitude { get; set; } = 1000f;
        public float MinTilt { get; set; }
        public float MaxTilt { get; set; } = 90f;
        public float TerrainDeltaRadius { get; set; }
        public float MaxTerrainDelta { get; set; } = 2f;
        public float GroundOffset { get; set; }
        public int GroupSizeMin { get; set; } = 1;
        public int GroupSizeMax { get; set; } = 1;
        public float GroupRadius { get; set; }

        public ZoneSystem.ZoneVegetation ToVegetation(GameObject prefab) => new ZoneSystem.ZoneVegetation
        {
            m_name = prefab.name, m_prefab = prefab, m_enable = true,
            m_biome = Biome, m_biomeArea = BiomeArea, m_min = Min, m_max = Max, m_forcePlacement = ForcePlacement,
            m_scaleMin = ScaleMin, m_scaleMax = ScaleMax, m_blockCheck = BlockCheck,
            m_minAltitude = MinAltitude, m_maxAltitude = MaxAltitude, m_minTilt = MinTilt, m_maxTilt = MaxTilt,
            m_terrainDeltaRadius = TerrainDeltaRadius, m_maxTerrainDelta = MaxTerrainDelta, m_groundOffset = GroundOffset,
            m_groupSizeMin = GroupSizeMin, m_groupSizeMax = GroupSizeMax, m_groupRadius = GroupRadius,
        };
    }
}
