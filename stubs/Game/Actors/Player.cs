// Stand-in for the game's Player: the local player, stamina and eitr, foods, skills, look and the attack buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public class Food
    {
        public string m_name = "";
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;
    }

    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_baseEitr;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_eitrRegenDelay = 1f;
    public int m_maxFoods = 3;
    public float m_maxInteractDistance = 3f;
    public float m_maxPlaceDistance = 5f;
    public bool m_dodgeInvincible;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private readonly List<Food> m_foods = new List<Food>();
    private Skills m_skills;
    private float m_stamina = 50f;
    private float m_eitr;
    private float m_staminaRegenTimer;
    private float m_eitrRegenTimer;
    private float m_healthRegenTimer;
    private float m_lookYaw;
    private float m_lookPitch;
    private string m_playerName = "Stranger";
    private long m_playerID = 1L;
    private bool m_placeMode;
    private bool m_teleporting;

    public static List<Player> GetAllPlayers() => s_players;

    private static Transform Bone(string name, Transform parent, float up)
    {
        GameObject b = new GameObject(name);
        b.transform.SetParent(parent, false);
        b.transform.localPosition = new Vector3(0f, up, 0f);
        return b.transform;
    }

    /// <summary>Stand-in helper: the inactive "Player" template (body, collider, net view, visuals, skills).</summary>
    public static GameObject StandInPrefab()
    {
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = 50f;
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.height = 1.85f;
        col.radius = 0.4f;
        col.center = new Vector3(0f, 0.925f, 0f);
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        // The game's player controller: a clip for each attack animation the content's weapons name.
        var controller = new RuntimeAnimatorController { name = "PlayerController" };
        controller.SetClips(Content.Items.Select(i => i.GetComponent<ItemDrop>().m_itemData.m_shared)
            .SelectMany(sh => new[] { sh.m_attack?.m_attackAnimation, sh.m_secondaryAttack?.m_attackAnimation })
            .Where(a => !string.IsNullOrEmpty(a)).Distinct().Select(a => new AnimationClip { name = a }).ToArray());
        visual.AddComponent<Animator>().runtimeAnimatorController = controller;
        Transform hips = Bone("Hips", visual.transform, 1f), spine = Bone("Spine", hips, 0.3f), neck = Bone("Neck", spine, 0.3f);
        Transform head = Bone("Head", neck, 0.1f);
        Bone("Helmet_attach", head, 0.1f);
        Transform right = Bone("RightHand", spine, 0f), left = Bone("LeftHand", spine, 0f);
        right.localPosition = new Vector3(0.35f, 0.1f, 0.2f);
        left.localPosition = new Vector3(-0.35f, 0.1f, 0.2f);
        GameObject bodyGo = new GameObject("body");
        bodyGo.transform.SetParent(visual.transform, false);
        SkinnedMeshRenderer smr = bodyGo.AddComponent<SkinnedMeshRenderer>();
        Mesh mesh = new Mesh { name = "body" };
        smr.sharedMesh = mesh;
        smr.rootBone = hips;
        smr.bones = new[] { hips, spine, neck, head, right, left };
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.7f, 0f);
        go.AddComponent<Skills>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        vis.m_isPlayer = true;
        vis.m_bodyModel = smr;
        vis.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = mesh } };
        vis.m_rightHand = right;
        vis.m_leftHand = left;
        Player p = go.AddComponent<Player>();
        p.m_name = "Human";
        p.m_faction = Faction.Players;
        p.m_health = 25f;
        p.m_eye = eye.transform;
        return go;
    }

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_lookYaw = transform.rotation.eulerAngles.y;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_playerID = zdo.GetLong("playerID", m_playerID);
            m_playerName = zdo.GetString("playerName", m_playerName);
        }
        SetupMaxHealth();
        m_currentHealth = GetMaxHealth();
        m_stamina = GetMaxStamina();
        m_eitr = GetMaxEitr();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public override bool IsPlayer() => true;
    public override bool InPlaceMode() => m_placeMode;
    public void SetPlaceMode(bool on) => m_placeMode = on;
    public override bool IsTeleporting() => m_teleporting;
    /// <summary>
    /// The game's shelter test weighs the cover around the player. This stub casts one ray, 30 m up
    /// from 2 m above the feet, so any piece collider overhead counts as shelter.
    /// </summary>
    public bool InShelter() => Physics.Raycast(transform.position + Vector3.up * 2f, Vector3.up, 30f, LayerMask.GetMask("piece"));

    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        float dt = Time.deltaTime;
        if (this == m_localPlayer) UpdateControls();
        UpdateFood(dt);
        UpdateStats(dt);
    }

    // The attack buttons and mouse look, read as the game's player controller does.
    private void UpdateControls()
    {
        SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
        bool attack = ZInput.GetButton("Attack");
        bool secondary = ZInput.GetButton("SecondaryAttack");
        m_attackHold = attack;
        m_secondaryAttackHold = secondary;
        if (ZInput.GetButtonDown("Use")) (InFront<MonoBehaviour>(m_maxInteractDistance, b => b is Interactable) as Interactable)?.Interact(this, false, false);
        if (InAttack()) return;
        if (attack) StartAttack(null, false);
        else if (secondary) StartAttack(null, true);
    }

    /// <summary>
    /// The nearest component of the kind within reach in front of the player. The game finds what the player points at
    /// with a ray from the eyes; the stand-in's shapes are plain boxes, so it looks by place and direction.
    /// </summary>
    private T InFront<T>(float reach, Func<T, bool> match) where T : Component
    {
        T best = null;
        foreach (T c in FindObjectsOfType<T>())
        {
            Vector3 to = c.transform.position - transform.position;
            to.y = 0f;
            if (to.magnitude > reach || (to.sqrMagnitude > 0.0001f && Vector3.Angle(transform.forward, to) > 60f) || !match(c)) continue;
            best = c;
            reach = to.magnitude;
        }
        return best;
    }

    /// <summary>The piece table of the equipped tool (hammer, cultivator, hoe), or null.</summary>
    public PieceTable GetBuildPieces() => EquippedItems().Select(i => i.m_shared.m_buildPieces).FirstOrDefault(t => t != null);

    /// <summary>Places the piece on the ground in front of the player when its biome and ground rules allow, paying its resources.</summary>
    public bool PlacePiece(Piece piece)
    {
        Vector3 pos = transform.position + transform.forward * 2f;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        string refused = piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0 ? "$msg_wrongbiome"
            : piece.m_groundOnly && Physics.Raycast(pos + Vector3.up * 10f, Vector3.down, 10f, LayerMask.GetMask("piece", "static_solid")) ? "$msg_notonground"
            : piece.m_resources.Any(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) < r.m_amount) ? "$msg_missingrequirement" : null;
        if (refused != null)
        {
            Message(MessageHud.MessageType.Center, refused);
            return false;
        }
        foreach (Piece.Requirement r in piece.m_resources) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        Instantiate(piece.gameObject, pos, transform.rotation);
        piece.m_placeEffect.Create(pos, transform.rotation);
        return true;
    }

    /// <summary>Removes the nearest piece of the tool's table in front of the player and gives back the resources it recovers.</summary>
    public bool RemovePiece()
    {
        PieceTable table = GetBuildPieces();
        Piece piece = table == null ? null : InFront<Piece>(m_maxPlaceDistance,
            p => p.m_canBeRemoved && table.m_pieces.Any(x => x != null && x.name == Utils.GetPrefabName(p.gameObject)));
        if (piece == null) return false;
        foreach (Piece.Requirement r in piece.m_resources) if (r.m_recover) m_inventory.AddItem(r.m_resItem.gameObject, r.m_amount);
        ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        if (mouseLook == Vector2.zero) return;
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
        ApplyLook();
    }

    /// <summary>Stand-in helper: turn to face a yaw and pitch in degrees (the host's "look" line).</summary>
    public void SetLook(float yaw, float pitch)
    {
        m_lookYaw = Mathf.Repeat(yaw, 360f);
        m_lookPitch = Mathf.Clamp(pitch, -89f, 89f);
        ApplyLook();
    }

    private void ApplyLook()
    {
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_lookDir = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f) * Vector3.forward;
    }

    // The player's body stays where it fell; effects end and foods are lost.
    protected override void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        m_onDeath?.Invoke();
        m_seman.RemoveAllStatusEffects(true);
        // Unlike the game, this stub makes no tombstone and lowers no skills on death, so the
        // inventory and skill levels stay with the player.
        m_foods.Clear();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool IsDodgeInvincible() => m_inDodge && m_dodgeInvincible;

    private void SetupMaxHealth()
    {
        float hp = m_baseHP;
        foreach (Food f in m_foods) hp += f.m_health;
        SetMaxHealth(hp);
    }

    public float GetMaxStamina()
    {
        float s = m_baseStamina;
        foreach (Food f in m_foods) s += f.m_stamina;
        return s;
    }

    public float GetMaxEitr()
    {
        float e = m_baseEitr;
        foreach (Food f in m_foods) e += f.m_eitr;
        return e;
    }

    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public void AddStamina(float v) => m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + v);

    public override bool HaveEitr(float amount = 0f) => m_eitr >= amount && (amount > 0f || m_eitr > 0f);
    public override void UseEitr(float eitr)
    {
        if (eitr <= 0f) return;
        m_eitr = Mathf.Max(0f, m_eitr - eitr);
        m_eitrRegenTimer = m_eitrRegenDelay;
    }
    public override void AddEitr(float v) => m_eitr = Mathf.Clamp(m_eitr + v, 0f, GetMaxEitr());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetEquipmentEitrRegenModifier()
    {
        float mod = 0f;
        foreach (var item in EquippedItems()) mod += item.m_shared.m_eitrRegenModifier;
        return mod;
    }

    private void UpdateStats(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < GetMaxStamina())
        {
            float mul = 1f;
            m_seman.ModifyStaminaRegen(ref mul);
            m_stamina = Mathf.Min(GetMaxStamina(), m_stamina + m_staminaRegen * mul * dt);
        }
        m_eitrRegenTimer -= dt;
        float maxEitr = GetMaxEitr();
        if (m_eitrRegenTimer <= 0f && m_eitr < maxEitr)
        {
            float mul = 1f + GetEquipmentEitrRegenModifier();
            m_seman.ModifyEitrRegen(ref mul);
            m_eitr = Mathf.Min(maxEitr, m_eitr + m_eitrRegen * Mathf.Max(0f, mul) * dt);
        }
        if (m_eitr > maxEitr) m_eitr = maxEitr;
        if (m_stamina > GetMaxStamina()) m_stamina = GetMaxStamina();
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f)
        {
            m_healthRegenTimer = 0f;
            float regen = 0f;
            foreach (Food f in m_foods) regen += f.m_item != null ? f.m_item.m_shared.m_foodRegen : 0f;
            float mul = 1f;
            m_seman.ModifyHealthRegen(ref mul);
            if (regen > 0f) Heal(regen * mul, false);
        }
    }

    private void UpdateFood(float dt)
    {
        bool changed = false;
        foreach (Food f in m_foods.ToArray())
        {
            f.m_time -= dt;
            if (f.m_time > 0f) continue;
            m_foods.Remove(f);
            changed = true;
        }
        if (changed) SetupMaxHealth();
    }

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods)
        {
            if (f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name && f.m_time > item.m_shared.m_foodBurnTime * 0.5f)
            {
                if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
        }
        if (m_foods.Count < m_maxFoods || m_foods.Exists(f => f.m_time < f.m_item.m_shared.m_foodBurnTime * 0.5f)) return true;
        if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    private bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        Food food = m_foods.Find(f => f.m_item != null && f.m_item.m_shared.m_name == item.m_shared.m_name);
        if (food == null)
        {
            if (m_foods.Count >= m_maxFoods)
            {
                Food oldest = m_foods[0];
                foreach (Food f in m_foods) if (f.m_time < oldest.m_time) oldest = f;
                m_foods.Remove(oldest);
            }
            food = new Food();
            m_foods.Add(food);
        }
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
        food.m_item = item;
        food.m_time = item.m_shared.m_foodBurnTime;
        food.m_health = item.m_shared.m_food;
        food.m_stamina = item.m_shared.m_foodStamina;
        food.m_eitr = item.m_shared.m_foodEitr;
        SetupMaxHealth();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel = false)
    {
        if (item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        StatusEffect se = item.m_shared.m_consumeStatusEffect;
        if (se != null && (m_seman.HaveStatusEffect(se.NameHash()) || m_seman.HaveStatusEffectCategory(se.m_category)))
        {
            Message(MessageHud.MessageType.Center, "$msg_cantconsume");
            return false;
        }
        bool isFood = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f || item.m_shared.m_foodEitr > 0f;
        if (isFood && !EatFood(item)) return false;
        if (se != null) m_seman.AddStatusEffect(se, true);
        if (inventory != null) inventory.RemoveOneItem(item);
        return true;
    }

    public override float GetSkillLevel(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillLevel(skill) : 0f;
    public override float GetSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetSkillFactor(skill) : 0f;
    public override float GetRandomSkillFactor(Skills.SkillType skill) => m_skills != null ? m_skills.GetRandomSkillFactor(skill) : 0.4f;
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        if (m_skills == null || skill == Skills.SkillType.None) return;
        m_seman.ModifyRaiseSkill(skill, ref value);
        m_skills.RaiseSkill(skill, value);
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, ElementalMagic = 9, BloodMagic = 10,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104,
        Cooking = 105, Farming = 106, Crafting = 107, Ride = 110, All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            float need = Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
            if (m_accumulator < need) return false;
            m_level = Mathf.Min(100f, m_level + 1f);
            m_accumulator = 0f;
            return true;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake() => m_player = GetComponent<Player>();

    private Skill GetSkill(SkillType type)
    {
        if (m_skillData.TryGetValue(type, out Skill s)) return s;
        SkillDef def = m_skills.Find(d => d.m_skill == type) ?? new SkillDef { m_skill = type };
        s = new Skill(def);
        m_skillData[type] = s;
        return s;
    }

    public List<Skill> GetSkillList() => new List<Skill>(m_skillData.Values);

    public float GetSkillLevel(SkillType type)
    {
        if (type == SkillType.None) return 0f;
        float level = GetSkill(type).m_level;
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(type, ref level);
        return level;
    }

    public float GetSkillFactor(SkillType type) => Mathf.Clamp01(GetSkillLevel(type) / 100f);

    /// <summary>The middle of the game's roll (0.4 at level 0, 1 at level 100), without the random spread.</summary>
    public float GetRandomSkillFactor(SkillType type) => Mathf.Lerp(0.4f, 1f, GetSkillFactor(type));

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        Skill s = GetSkill(type);
        if (s.Raise(factor) && m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + type.ToString().ToLowerInvariant() + ": " + (int)s.m_level, 0, s.m_info.m_icon);
    }

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (!Enum.TryParse(name, true, out SkillType type)) return;
        Skill s = GetSkill(type);
        s.m_level = Mathf.Clamp(s.m_level + value, 0f, 100f);
        if (showMessage && m_player != null) m_player.Message(MessageHud.MessageType.TopLeft, "Skill increased " + type + ": " + (int)s.m_level);
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_skillData.Count);
        foreach (var kv in m_skillData) { pkg.Write((int)kv.Key); pkg.Write(kv.Value.m_level); pkg.Write(kv.Value.m_accumulator); }
    }

    public void Load(ZPackage pkg)
    {
        m_skillData.Clear();
        int n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            Skill s = GetSkill((SkillType)pkg.ReadInt());
            s.m_level = pkg.ReadSingle();
            s.m_accumulator = pkg.ReadSingle();
        }
    }
}
