// Stand-in for the game's world objects (Pickable, DropTable, MineRock5, Destructible, Heightmap, WorldGenerator, ZoneSystem, EnvMan, DungeonGenerator, Mister).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
    DestructibleType GetDestructibleType();
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public interface Hoverable { string GetHoverText(); string GetHoverName(); }

public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    public List<GameObject> GetDropList() => GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));

    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>(m_drops);
        float total = 0f;
        foreach (var d in pool) total += Math.Max(0f, d.m_weight);
        for (int i = 0; i < amount && pool.Count > 0; i++)
        {
            float r = UnityEngine.Random.Range(0f, total);
            DropData pick = pool[pool.Count - 1];
            foreach (var d in pool) { r -= Math.Max(0f, d.m_weight); if (r <= 0f) { pick = d; break; } }
            int n = UnityEngine.Random.Range(Math.Max(1, pick.m_stackMin), Math.Max(1, pick.m_stackMax) + 1);
            for (int k = 0; k < n; k++) result.Add(pick.m_item);
            if (m_oneOfEach) { pool.Remove(pick); total -= Math.Max(0f, pick.m_weight); }
        }
        return result;
    }
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_hideWhenPicked;
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public DropTable m_extraDrops = new DropTable();
    public string m_overrideName = "";
    public float m_respawnTimeMinutes;
    public float m_respawnTimeInitMin;
    public float m_respawnTimeInitMax;
    public float m_spawnOffset = 0.5f;
    public EffectList m_pickEffector = new EffectList();
    public bool m_defaultPicked;
    public bool m_defaultEnabled = true;
    private ZNetView m_nview;
    private bool m_picked;
    private Humanoid m_picker;
    private float m_nextCheck;

    /// <summary>Game seconds per game minute (a day of 1800 s has 1440 minutes).</summary>
    public const float SecondsPerMinute = 1.25f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<int>("RPC_Pick", RPC_Pick);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
        ZDO z = m_nview.GetZDO();
        if (!z.GetBool("pick_init", false))
        {
            z.Set("pick_init", true);
            // One that starts picked counts as picked when it is made, so it grows back after its minutes.
            bool picked = m_defaultPicked;
            long pickedAt = Now();
            if (m_respawnTimeInitMax > 0f)
            {
                picked = true;
                float wait = UnityEngine.Random.Range(m_respawnTimeInitMin, m_respawnTimeInitMax);
                pickedAt -= (long)((m_respawnTimeMinutes - wait) * SecondsPerMinute * TimeSpan.TicksPerSecond);
            }
            z.Set("picked", picked);
            if (picked) z.Set("picked_time", pickedAt);
        }
        SetPicked(z.GetBool("picked", m_defaultPicked));
    }

    private static long Now() => ZNet.instance != null ? ZNet.instance.GetTime().Ticks : DateTime.Now.Ticks;

    private void Update()
    {
        if (Time.time < m_nextCheck) return;
        m_nextCheck = Time.time + 1f;
        if (m_nview == null || !m_nview.IsValid()) return;
        bool picked = m_nview.GetZDO().GetBool("picked", false);
        if (picked != m_picked) SetPicked(picked);
        if (picked && m_respawnTimeMinutes > 0f && m_nview.IsOwner())
        {
            long since = Now() - m_nview.GetZDO().GetLong("picked_time", 0L);
            if (since > (long)(m_respawnTimeMinutes * SecondsPerMinute * TimeSpan.TicksPerSecond))
                m_nview.InvokeRPC("RPC_SetPicked", false);
        }
    }

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName
        : m_itemPrefab != null && m_itemPrefab.GetComponent<ItemDrop>() != null ? m_itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name : name;
    public string GetHoverText() => m_picked ? "" : GetHoverName() + "\n[E] $inventory_pickup";
    public bool GetPicked() => m_picked;
    public bool CanBePicked() => !m_picked && m_nview != null && m_nview.IsValid();

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        m_picker = character;
        m_nview.InvokeRPC("RPC_Pick", 0);
        m_picker = null;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void RPC_Pick(long sender, int bonus)
    {
        if (!m_nview.IsOwner() || m_picked) return;
        Vector3 at = transform.position + Vector3.up * m_spawnOffset;
        m_pickEffector.Create(at, Quaternion.identity);
        var drops = new List<KeyValuePair<GameObject, int>>();
        if (m_itemPrefab != null) drops.Add(new KeyValuePair<GameObject, int>(m_itemPrefab, m_amount + bonus));
        foreach (var go in m_extraDrops.GetDropList()) drops.Add(new KeyValuePair<GameObject, int>(go, 1));
        foreach (var kv in drops) Give(kv.Key, kv.Value, at);
        m_nview.InvokeRPC("RPC_SetPicked", true);
    }

    private void Give(GameObject prefab, int amount, Vector3 at)
    {
        var drop = prefab.GetComponent<ItemDrop>();
        if (drop == null) { Instantiate(prefab, at, Quaternion.identity); return; }
        Inventory inv = m_picker != null ? m_picker.GetInventory() : null;
        if (inv != null && inv.AddItem(prefab, amount))
        {
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, "$msg_added " + drop.m_itemData.m_shared.m_name, amount, drop.m_itemData.GetIcon());
            return;
        }
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.DropItem(item, amount, at, Quaternion.identity);
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (m_nview.IsOwner())
        {
            m_nview.GetZDO().Set("picked", picked);
            if (picked) m_nview.GetZDO().Set("picked_time", Now());
            if (picked && m_respawnTimeMinutes <= 0f && m_hideWhenPicked == null) { ZNetScene.instance.Destroy(gameObject); return; }
        }
        SetPicked(picked);
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (m_hideWhenPicked != null) m_hideWhenPicked.SetActive(!picked);
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;

    public void OnDestroyed()
    {
        foreach (var go in m_dropWhenDestroyed.GetDropList())
            Instantiate(go, transform.position + Vector3.up * m_spawnYOffset + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    public float m_minDamageTreshold;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    private ZNetView m_nview;
    private bool m_destroyed;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public DestructibleType GetDestructibleType() => m_destructibleType;

    public void Damage(HitData hit)
    {
        if (m_destroyed) return;
        if (m_nview == null) { RPC_Damage(0L, hit); return; }
        if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_destroyed || (m_nview != null && !m_nview.IsOwner())) return;
        if (hit.m_toolTier < m_minToolTier) return;
        hit.ApplyResistance(m_damages, out _);
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg <= m_minDamageTreshold) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        float health = (m_nview != null ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - dmg;
        if (m_nview != null) m_nview.GetZDO().Set("health", health); else m_health = health;
        if (health <= 0f) Destroy(hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        Vector3 pos = transform.position;
        m_destroyedEffect.Create(pos, transform.rotation, transform);
        GetComponent<DropOnDestroyed>()?.OnDestroyed();
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, pos, transform.rotation);
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 2f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public DropTable m_dropItems = new DropTable();
    /// <summary>Stand-in: the number of hit areas when the prefab has no child colliders.</summary>
    public int m_areaCount = 4;
    private ZNetView m_nview;
    private float[] m_areas;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        int n = Math.Max(1, GetComponentsInChildren<Collider>(true).Length);
        if (n <= 1) n = m_areaCount;
        m_areas = new float[n];
        for (int i = 0; i < n; i++) m_areas[i] = m_health;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        ZDO z = m_nview.GetZDO();
        for (int i = 0; i < n; i++) m_areas[i] = z.GetFloat("Health" + i, m_health);
    }

    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || AllDestroyed()) return;
        if (hit.m_toolTier < m_minToolTier) return;
        int area = -1;
        // The damage goes to the first area that still has health, not to the area whose collider
        // was hit, as it does in the game's MineRock5.
        for (int i = 0; i < m_areas.Length; i++) if (m_areas[i] > 0f) { area = i; break; }
        if (area < 0) return;
        hit.ApplyResistance(m_damageModifiers, out _);
        float dmg = hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe;
        if (dmg <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        m_areas[area] -= dmg;
        m_nview.GetZDO().Set("Health" + area, m_areas[area]);
        if (m_areas[area] > 0f) return;
        m_destroyedEffect.Create(transform.position, Quaternion.identity);
        foreach (var go in m_dropItems.GetDropList())
            Instantiate(go, transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
        if (AllDestroyed()) ZNetScene.instance.Destroy(gameObject);
    }

    private bool AllDestroyed()
    {
        foreach (float h in m_areas) if (h > 0f) return false;
        return true;
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 2f;
    public DropTable m_dropItems = new DropTable();
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public DestructibleType GetDestructibleType() => DestructibleType.Default;

    public void Damage(HitData hit)
    {
        // Takes the hit at once, with no RPC to the owner and no tool tier check, unlike the
        // game's MineRock, which sends each hit through an RPC.
        float h = (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health) - hit.GetTotalDamage() - hit.m_damage.m_chop - hit.m_damage.m_pickaxe;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("health", h); else m_health = h;
        if (h > 0f) return;
        foreach (var go in m_dropItems.GetDropList()) Instantiate(go, transform.position + Vector3.up, Quaternion.identity);
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64,
        Ocean = 256, Mistlands = 512, All = 895,
    }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }

    /// <summary>Stand-in: the biome of the whole world, chosen by the host.</summary>
    public static Biome StandInBiome = Biome.Meadows;

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : StandInBiome;
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    /// <summary>
    /// Gives the same biome for every point in this stub, unlike the game's world generator, which
    /// works out the biome from the position.
    /// </summary>
    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.StandInBiome;
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneVegetation
    {
        public string m_name = "veg";
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_min;
        public float m_max = 10f;
        public bool m_forcePlacement;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        public bool m_blockCheck = true;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minTilt;
        public float m_maxTilt = 90f;
        public float m_terrainDeltaRadius;
        public float m_maxTerrainDelta = 2f;
        public float m_groundOffset;
        public int m_groupSizeMin = 1;
        public int m_groupSizeMax = 1;
        public float m_groupRadius;
    }

    public static ZoneSystem instance;
    public const float StandInGroundHeight = 32f;
    public float m_waterLevel = 30f;
    public float m_zoneSize = 64f;
    public int m_activeArea = 1;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    public int m_worldSeed = 12345;
    private HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    private GameObject m_terrain;

    private void Awake()
    {
        instance = this;
        m_terrain = new GameObject("Terrain");
        m_terrain.layer = LayerMask.NameToLayer("terrain");
        var col = m_terrain.AddComponent<TerrainCollider>();
        col.HeightAt = (x, z) => StandInGroundHeight;
    }

    private void Update()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector2i c = GetZone(p.transform.position);
        for (int y = -m_activeArea; y <= m_activeArea; y++)
            for (int x = -m_activeArea; x <= m_activeArea; x++)
            {
                var z = new Vector2i(c.x + x, c.y + y);
                if (m_generatedZones.Add(z)) PlaceVegetation(z);
            }
    }

    private void PlaceVegetation(Vector2i zone)
    {
        Vector3 center = GetZonePos(zone);
        Heightmap.Biome biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(center) : Heightmap.StandInBiome;
        var rnd = new System.Random(unchecked(m_worldSeed + zone.x * 4271 + zone.y * 9187));
        float R() => (float)rnd.NextDouble();
        foreach (var veg in m_vegetation)
        {
            if (!veg.m_enable || veg.m_prefab == null || (veg.m_biome & biome) == 0) continue;
            float max = veg.m_max;
            if (max < 1f && R() > max) continue;
            int count = max < 1f ? 1 : rnd.Next((int)veg.m_min, (int)(max + 1f));
            for (int i = 0; i < count; i++)
            {
                var gc = new Vector3(center.x + (R() - 0.5f) * m_zoneSize, 0f, center.z + (R() - 0.5f) * m_zoneSize);
                int group = rnd.Next(Math.Max(1, veg.m_groupSizeMin), Math.Max(1, veg.m_groupSizeMax) + 1);
                for (int g = 0; g < group; g++)
                {
                    Vector3 p = g == 0 ? gc : gc + new Vector3((R() - 0.5f) * 2f * veg.m_groupRadius, 0f, (R() - 0.5f) * 2f * veg.m_groupRadius);
                    float ground = GetGroundHeight(p);
                    float alt = ground - m_waterLevel;
                    // Any vegetation with a minimum tilt above zero is never placed here. Force
                    // placement, block checks, the biome area and terrain delta are all ignored,
                    // unlike the game, which checks them.
                    if (alt < veg.m_minAltitude || alt > veg.m_maxAltitude || veg.m_minTilt > 0f) continue;
                    p.y = ground + veg.m_groundOffset;
                    var rot = Quaternion.Euler(0f, R() * 360f, 0f);
                    GameObject go = Instantiate(veg.m_prefab, p, rot);
                    float s = veg.m_scaleMin + R() * (veg.m_scaleMax - veg.m_scaleMin);
                    var nv = go.GetComponent<ZNetView>();
                    if (nv != null && nv.IsValid()) nv.SetLocalScale(go.transform.localScale * s); else go.transform.localScale *= s;
                }
            }
        }
    }

    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * 64f, 0f, id.y * 64f);
    public IEnumerable<Vector2i> GeneratedZones() => m_generatedZones;
    public void SetGenerated(Vector2i zoneID) => m_generatedZones.Add(zoneID);

    /// <summary>
    /// Returns a fixed height and ignores the point in this stub, unlike the game, which reads the
    /// terrain at that point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) => StandInGroundHeight;

    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = StandInGroundHeight;
        var origin = new Vector3(p.x, p.y + heightMargin, p.z);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, heightMargin + 1000f, mask) && hit.collider != null && hit.collider.attachedRigidbody == null)
            height = hit.point.y;
        // Gives true even when the ray hits nothing, and then keeps the fixed height, unlike the
        // game, which gives false on a miss.
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;

    private void Awake() { instance = this; }

    private double Seconds() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(Seconds() % m_dayLengthSec / m_dayLengthSec);

    /// <summary>Stand-in: moves the clock forward to the given time of day (0..1, 0.5 = noon).</summary>
    public void SetDayFraction(float fraction)
    {
        if (ZNet.instance == null) return;
        double now = ZNet.instance.GetTimeSeconds();
        double t = Math.Floor(now / m_dayLengthSec) * m_dayLengthSec + fraction * m_dayLengthSec;
        if (t < now) t += m_dayLengthSec;
        ZNet.instance.SetNetTime(t);
    }

    public static bool IsDay() { if (instance == null) return true; float f = instance.GetDayFraction(); return f >= 0.25f && f <= 0.75f; }
}

/// <summary>
/// Has no members in this stub, unlike the game's class, which builds dungeon rooms.
/// </summary>
public class DungeonGenerator : MonoBehaviour
{
}

public class Mister : MonoBehaviour
{
    private static readonly List<Mister> s_instances = new List<Mister>();
    public float m_radius = 20f;
    public float m_height = 10f;

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public static bool InsideMister(Vector3 p, float radius = 0f)
    {
        foreach (var m in s_instances)
        {
            if (m == null) continue;
            Vector3 c = m.transform.position;
            if (Utils.DistanceXZ(p, c) < m.m_radius + radius && p.y >= c.y - radius && p.y <= c.y + m.m_height + radius) return true;
        }
        return Heightmap.FindBiome(p) == Heightmap.Biome.Mistlands;
    }
}

public class Demister : MonoBehaviour
{
    public float m_disableForcefieldDelay;
    public ParticleSystemForceField m_forceField;
    private void Awake() { if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>(); }
}

public class PlayerClothWindShelter : MonoBehaviour
{
    private Player m_player;
    public void SetPlayer(Player player) => m_player = player;
}
