/*
 * Counts needle hits per foe, keeping in a static dictionary a stack count, a window end time and
 * an optional marker. Each hit extends the window. The hit that reaches the threshold deals a
 * pierce burst and removes the entry. Update has to be polled to drop entries whose foe is gone,
 * dead or out of time, ending their markers. PiercedMark carries the target and the count in its
 * ZDO, and each client draws the lit parts itself.
 */
using System.Collections.Generic;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    /// <summary>
    /// Enough needle hits within the window set off a burst of piercing damage
    /// and clear the pile. The mark shows the count while the window stays open.
    /// </summary>
    internal static class Pierced
    {
        private class Entry
        {
            public int Stacks;
            public float Until;
            public PiercedMark Mark;
        }

        private static readonly Dictionary<Character, Entry> Foes = new Dictionary<Character, Entry>();
        private static readonly List<Character> Gone = new List<Character>();

        public static void Add(Character caster, Character foe, float power)
        {
            // Hits on a missing or dead foe start no stacks.
            if (foe == null || foe.IsDead())
                return;

            if (!Foes.TryGetValue(foe, out Entry e))
                Foes[foe] = e = new Entry();

            e.Stacks++;
            // The window is measured from the latest hit, so steady hits keep the pile alive.
            e.Until = Time.time + PlainsConfig.PiercedDuration.Value;

            // With a threshold of 3, the third hit bursts at once, so the marker never shows 3.
            if (e.Stacks >= PlainsConfig.PiercedStacks.Value)
            {
                Burst(caster, foe, power);
                Clear(foe, e);
                return;
            }

            // The marker is created on the first hit that does not burst.
            if (e.Mark == null)
            {
                GameObject go = UnityEngine.Object.Instantiate(PlainsSpells.MarkPrefab, foe.GetCenterPoint(), Quaternion.identity);
                e.Mark = go.GetComponent<PiercedMark>();
                e.Mark.Init(foe);
            }

            e.Mark.SetStacks(e.Stacks);
        }

        private static void Burst(Character caster, Character foe, float power)
        {
            Vector3 at = foe.GetCenterPoint();
            // Pushes away from the caster, or along the foe's own facing when the caster is gone.
            Vector3 away = caster != null ? at - caster.GetCenterPoint() : foe.transform.forward;

            var dmg = new HitData.DamageTypes { m_pierce = PlainsConfig.BurstPierce.Value * power };
            Combat.Hit(caster, foe, dmg, at, away, 10f, PlainsConfig.BurstStagger.Value, Skills.SkillType.ElementalMagic);

            // Guards LookRotation against a zero vector when caster and foe share a centre.
            SpellFx.Burst("needlevolley_burst", at, Quaternion.LookRotation(away.sqrMagnitude > 0.0001f ? away : Vector3.forward), 1f, 1.5f);
        }

        /// <summary>
        /// Ends the marker and removes the entry. Stacks are zeroed too, in case a reference to the
        /// entry is still held.
        /// </summary>
        private static void Clear(Character foe, Entry e)
        {
            if (e.Mark != null)
                e.Mark.End();
            e.Mark = null;
            e.Stacks = 0;
            Foes.Remove(foe);
        }

        public static void Update()
        {
            if (Foes.Count == 0)
                return;

            Gone.Clear();
            foreach (KeyValuePair<Character, Entry> kv in Foes)
            {
                // A destroyed foe compares equal to null here, so it is removed along with dead
                // and expired ones.
                if (kv.Key == null || kv.Key.IsDead() || Time.time > kv.Value.Until)
                    Gone.Add(kv.Key);
            }

            foreach (Character c in Gone)
            {
                if (Foes.TryGetValue(c, out Entry e))
                    Clear(c, e);
            }
        }
    }

    /// <summary>
    /// The glowing marker over someone who has been pierced, one part lighting
    /// per needle that has landed. Synced as the target and the count; the look
    /// itself is local.
    /// </summary>
    internal class PiercedMark : MonoBehaviour
    {
        private ZNetView _nview;
        private Character _target;
        private GameObject _look;
        private Light _placeholder;
        private float _age;
        private bool _ending;
        /// <summary>
        /// Starts at -1 so the first LateUpdate always applies the count, even 0.
        /// </summary>
        private int _shown = -1;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        public void Init(Character target)
        {
            _target = target;
            // The target is stored as an id in the ZDO so other clients can find it.
            if (_nview != null && _nview.IsValid())
                _nview.GetZDO().Set("target", PlainsSpells.IdOf(target));
        }

        public void SetStacks(int n)
        {
            // Only the owner writes the count; other clients read it back in LateUpdate.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                _nview.GetZDO().Set("stacks", n);
        }

        /// <summary>
        /// Safe to call twice. A non-owner only marks itself ending and leaves the object alone.
        /// </summary>
        public void End()
        {
            if (_ending)
                return;
            _ending = true;
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
                ZNetScene.instance.Destroy(gameObject);
        }

        private void Start()
        {
            _look = SpellFx.BuildLocal("needlevolley_mark", transform, 1f);

            // Without the effect bundle, a light stands in whose intensity follows the count.
            if (Bundles.Get<GameObject>("vfx_needlevolley_mark") == null)
            {
                _placeholder = Placeholder.AddLight(transform, Plains.SunGlow, 1.6f, 0f);
            }
        }

        private void LateUpdate()
        {
            _age += Time.deltaTime;

            if (_nview == null || !_nview.IsValid())
                return;

            ZDO zdo = _nview.GetZDO();
            // Remote clients have no target reference, so it is resolved from the ZDO id until it
            // is found.
            if (_target == null)
                _target = PlainsSpells.Resolve(zdo.GetZDOID("target"));

            if (_target != null)
                transform.position = _target.GetCenterPoint();
            else if (_nview.IsOwner() && _age > 1f)
            {
                End();
                return;
            }

            // A hard 60 s cap, whatever the count.
            if (_nview.IsOwner() && _age > 60f)
            {
                End();
                return;
            }

            int stacks = zdo.GetInt("stacks", 0);
            if (stacks == _shown)
                return;
            _shown = stacks;

            // 0.25 per stack, so three stacks give 0.75.
            if (_placeholder != null)
                _placeholder.intensity = 0.25f * stacks;

            if (_look == null)
                return;

            // Parts are named stack1 to stack10 and found by that name; the loop stops at the
            // first missing number.
            for (int i = 1; i <= 10; i++)
            {
                Transform part = Find(_look.transform, "stack" + i);
                if (part == null)
                    break;
                part.gameObject.SetActive(i <= stacks);
            }
        }

        /// <summary>
        /// Depth-first search that includes the root itself.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.name == name)
                return root;
            foreach (Transform c in root)
            {
                Transform hit = Find(c, name);
                if (hit != null)
                    return hit;
            }
            return null;
        }
    }
}
