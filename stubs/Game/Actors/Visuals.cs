// Stand-in for the game's actor visuals: VisEquipment (worn items on the body), EffectList and GameCamera.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
    }

    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models = new PlayerModel[0];
    public bool m_isPlayer;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_helmet;

    private string m_rightItem = "", m_leftItem = "", m_chestItem = "", m_legItem = "", m_helmetItem = "", m_shoulderItem = "", m_utilityItem = "";
    private int m_currentRightItemHash, m_currentLeftItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentHelmetItemHash, m_currentShoulderItemHash, m_currentUtilityItemHash;
    private GameObject m_rightItemInstance;
    private GameObject m_leftItemInstance;
    private GameObject m_helmetItemInstance;
    private List<GameObject> m_chestItemInstances;
    private List<GameObject> m_legItemInstances;
    private List<GameObject> m_shoulderItemInstances;
    private List<GameObject> m_utilityItemInstances;
    private Dictionary<string, Transform> m_boneMap = new Dictionary<string, Transform>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_bodyModel == null) m_bodyModel = GetComponentInChildren<SkinnedMeshRenderer>();
        m_boneMap.Clear();
        foreach (Transform t in GetComponentsInChildren<Transform>(true)) m_boneMap[t.name] = t;
        if (m_rightHand == null) m_boneMap.TryGetValue("RightHand", out m_rightHand);
        if (m_leftHand == null) m_boneMap.TryGetValue("LeftHand", out m_leftHand);
        if (m_helmet == null) m_boneMap.TryGetValue("Helmet_attach", out m_helmet);
        if (m_isPlayer && m_bodyModel != null && m_models.Length > 0 && m_models[0].m_mesh != null) m_bodyModel.sharedMesh = m_models[0].m_mesh;
    }

    public void SetRightItem(string name) => m_rightItem = name ?? "";
    public void SetLeftItem(string name) => m_leftItem = name ?? "";
    public void SetChestItem(string name) => m_chestItem = name ?? "";
    public void SetLegItem(string name) => m_legItem = name ?? "";
    public void SetHelmetItem(string name) => m_helmetItem = name ?? "";
    public void SetShoulderItem(string name) => m_shoulderItem = name ?? "";
    public void SetUtilityItem(string name) => m_utilityItem = name ?? "";

    private void LateUpdate() => UpdateEquipmentVisuals();

    private static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateEquipmentVisuals()
    {
        int right = Hash(m_rightItem), left = Hash(m_leftItem), chest = Hash(m_chestItem), legs = Hash(m_legItem);
        int helmet = Hash(m_helmetItem), shoulder = Hash(m_shoulderItem), utility = Hash(m_utilityItem);
        if (right != m_currentRightItemHash)
        {
            Remove(ref m_rightItemInstance);
            m_currentRightItemHash = right;
            if (right != 0) m_rightItemInstance = AttachItem(right, 0, m_rightHand != null ? m_rightHand : transform);
        }
        if (left != m_currentLeftItemHash)
        {
            Remove(ref m_leftItemInstance);
            m_currentLeftItemHash = left;
            if (left != 0) m_leftItemInstance = AttachItem(left, 0, m_leftHand != null ? m_leftHand : transform);
        }
        if (helmet != m_currentHelmetItemHash)
        {
            Remove(ref m_helmetItemInstance);
            m_currentHelmetItemHash = helmet;
            if (helmet != 0) m_helmetItemInstance = AttachItem(helmet, 0, m_helmet != null ? m_helmet : transform);
        }
        if (chest != m_currentChestItemHash) { Remove(ref m_chestItemInstances); m_currentChestItemHash = chest; if (chest != 0) m_chestItemInstances = AttachArmor(chest); }
        if (legs != m_currentLegItemHash) { Remove(ref m_legItemInstances); m_currentLegItemHash = legs; if (legs != 0) m_legItemInstances = AttachArmor(legs); }
        if (shoulder != m_currentShoulderItemHash) { Remove(ref m_shoulderItemInstances); m_currentShoulderItemHash = shoulder; if (shoulder != 0) m_shoulderItemInstances = AttachArmor(shoulder); }
        if (utility != m_currentUtilityItemHash) { Remove(ref m_utilityItemInstances); m_currentUtilityItemHash = utility; if (utility != 0) m_utilityItemInstances = AttachArmor(utility); }
    }

    private static void Remove(ref GameObject go) { if (go != null) Destroy(go); go = null; }
    private static void Remove(ref List<GameObject> list)
    {
        if (list != null) foreach (GameObject go in list) if (go != null) Destroy(go);
        list = null;
    }

    /// <summary>Copies the item prefab's "attach" child onto the joint.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform attach = prefab.transform.Find("attach");
        if (attach == null) return null;
        GameObject go = Instantiate(attach.gameObject, joint, false);
        // As the game does: a worn item keeps no colliders, so it blocks no sight or ray.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Destroy(c);
        go.SetActive(true);
        go.transform.localPosition = attach.localPosition;
        go.transform.localRotation = attach.localRotation;
        return go;
    }

    /// <summary>Copies the item prefab's "attach_..." children onto the body; skinned parts take the body's bones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private List<GameObject> AttachArmor(int itemHash, int variant = -1)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemHash) : null;
        if (prefab == null) return null;
        var list = new List<GameObject>();
        for (int i = 0; i < prefab.transform.childCount; i++)
        {
            Transform child = prefab.transform.GetChild(i);
            if (!child.name.StartsWith("attach_")) continue;
            bool skin = child.name == "attach_skin";
            Transform parent = transform;
            if (!skin && m_boneMap.TryGetValue(child.name.Substring(7), out Transform bone)) parent = bone;
            else if (skin && m_bodyModel != null) parent = m_bodyModel.transform.parent != null ? m_bodyModel.transform.parent : transform;
            GameObject go = Instantiate(child.gameObject, parent, false);
            go.SetActive(true);
            if (skin && m_bodyModel != null)
                foreach (SkinnedMeshRenderer smr in go.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    smr.bones = m_bodyModel.bones;
                    smr.rootBone = m_bodyModel.rootBone;
                }
            list.Add(go);
        }
        return list;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform))
            {
                Transform child = parent.Find(e.m_childTransform);
                if (child != null) parent = child;
            }
            Vector3 pos = parent != null && parent != baseParent ? parent.position : basePos;
            Quaternion rot = e.m_randomRotation ? UnityEngine.Random.rotation : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent != null)
            {
                go.transform.SetParent(parent, true);
                if (e.m_inheritParentRotation) go.transform.localRotation = Quaternion.identity;
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_maxShake = 2f;

    private float m_shakeIntensity;
    private bool m_shakeContinous;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Player p = Player.m_localPlayer;
        Vector3 at = p != null ? p.transform.position : transform.position;
        float d = Vector3.Distance(point, at);
        if (d > range) return;
        float s = strength * (1f - d / Mathf.Max(0.001f, range));
        m_shakeContinous = continous;
        m_shakeIntensity = Mathf.Min(m_maxShake, Mathf.Max(m_shakeIntensity, s));
    }

    /// <summary>
    /// In this stub the shake is only a number that decays and is reported here; the camera below
    /// never moves by it, whereas the game's camera offsets its view by the current shake.
    /// </summary>
    public float GetShake() => m_shakeIntensity;

    // First-person: the camera sits at the local player's eyes and looks where the player looks.
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            transform.position = p.GetEyePoint();
            transform.rotation = Quaternion.LookRotation(p.GetLookDir());
        }
        if (!m_shakeContinous) m_shakeIntensity = Mathf.Max(0f, m_shakeIntensity - Time.deltaTime * 2f);
    }
}
