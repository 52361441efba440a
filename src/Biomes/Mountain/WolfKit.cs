using TelneNia.Fx;
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Biomes.Mountain
{
    /// <summary>The creature and the bite: a vanilla wolf, sounds and all.</summary>
    internal static class WolfKit
    {
        // The vanilla wolf, once. What is in it comes out: no brain, no hair physics, no collider, no
        // rigidbody -- it has to be ours to fly through walls.
        private static GameObject MakeTemplate(GameObject visual, Vector3 rootScale)
        {
            // The anchor is inactive, so the copy under it stays inactive and its behaviours never
            // wake. DontDestroyOnLoad keeps the template across scene loads.
            GameObject anchor = new GameObject("MagicSpiritWolfTemplate");
            anchor.SetActive(false);
            Object.DontDestroyOnLoad(anchor);

            GameObject template = Object.Instantiate(visual, anchor.transform, false);
            template.name = "SpiritWolfVisual";
            template.transform.localPosition = Vector3.zero;
            // Only the visual child is copied, so the prefab root's scale is folded into it here.
            template.transform.localScale = Vector3.Scale(template.transform.localScale, rootScale);

            // Captured once: during prewarm, parts are destroyed at once; otherwise they go at the
            // end of the frame.
            bool immediate = _prewarming;
            void Kill(Object o)
            {
                if (o == null)
                {
                    return;
                }
                if (immediate)
                {
                    Object.DestroyImmediate(o);
                }
                else
                {
                    Object.Destroy(o);
                }
            }
            foreach (MonoBehaviour b in template.GetComponentsInChildren<MonoBehaviour>(true))
            {
                Kill(b);
            }
            // Joints go before rigidbodies, because a joint depends on its rigidbody and blocks
            // its removal.
            foreach (Joint j in template.GetComponentsInChildren<Joint>(true))
            {
                Kill(j);
            }
            foreach (Collider c in template.GetComponentsInChildren<Collider>(true))
            {
                Kill(c);
            }
            foreach (Rigidbody r in template.GetComponentsInChildren<Rigidbody>(true))
            {
                Kill(r);
            }
            foreach (AudioSource a in template.GetComponentsInChildren<AudioSource>(true))
            {
                Kill(a);
            }
            // Particle objects are only deactivated and lights only disabled. These objects stay
            // in the template.
            foreach (ParticleSystem p in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                p.gameObject.SetActive(false);
            }
            foreach (Light l in template.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            // Immediate destroys leave nothing pending, so 0 lets Ready pass at once.
            readyFrame = immediate ? 0 : Time.frameCount;

            // Root motion would drag the wolf's feet over our position every frame -- our transform
            // drives, the animation bends.
            Animator anim = template.GetComponentInChildren<Animator>(true);
            if (anim == null)
            {
                // With no animator the anchor goes and template stays null. Look still reports
                // success, so sounds and speed remain usable.
                Object.Destroy(anchor);
                return null;
            }
            anim.applyRootMotion = false;
            // The copy keeps animating off screen. Animation events are off because the behaviours
            // that would receive them were stripped.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            anim.fireEvents = false;
            return template;
        }

        /// <summary>
        /// The first read may run Look and build the template.
        /// </summary>
        public static bool Ready => Look() && template != null && Time.frameCount > readyFrame;

        public static Animator Spawn(Transform parent, float opacity)
        {
            if (!Ready)
            {
                return null;
            }

            // The template may carry no behaviour but the ghost materials holder; anything else left
            // in it drops the vanilla look for good.
            foreach (MonoBehaviour b in template.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b != null && !(b is GhostMaterials))
                {
                    Log.Warn("Spirit Howl: wolf copy still has " + b.GetType().Name
                        + ", using the spirit look");
                    // Clearing the template makes Ready false for the rest of the session.
                    template = null;
                    return null;
                }
            }

            GameObject copy = Object.Instantiate(template, parent, false);
            foreach (Animator a in copy.GetComponentsInChildren<Animator>(true))
            {
                // This covers every animator in the copy, not only the one set on the template.
                a.fireEvents = false;
            }

            // One ghost material per original material, shared by every renderer that uses it.
            Dictionary<Material, Material> ghosts = new Dictionary<Material, Material>();
            // Opacity is clamped to 0..1, so a setting of 1.4 gives a fully opaque tint.
            Color tint = new Color(Tint.r, Tint.g, Tint.b, Mathf.Clamp01(opacity));
            foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers keep their own materials.
                if (r is ParticleSystemRenderer)
                {
                    continue;
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    Material original = mats[i];
                    if (original == null)
                    {
                        continue;
                    }
                    if (!ghosts.TryGetValue(original, out Material ghost))
                    {
                        ghosts[original] = ghost = Bundles.GhostMaterial(original, tint);
                    }
                    // If no ghost material could be made, the slot keeps its original material.
                    if (ghost != null)
                    {
                        mats[i] = ghost;
                    }
                }
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            // Each spawn makes its own ghost materials. The holder destroys them when the copy is
            // destroyed, since runtime materials outlive their renderers.
            GhostMaterials holder = copy.AddComponent<GhostMaterials>();
            holder.Materials = new List<Material>(ghosts.Values);
            // Returns the first animator found, inactive ones included.
            return copy.GetComponentInChildren<Animator>(true);
        }

        /// <summary>
        /// 7 unless the vanilla wolf has a run speed above 0.5.
        /// </summary>
        public static float RunSpeed { get { Look(); return runSpeed; } }

        public static string BiteTrigger { get { Look(); return biteTrigger; } }

        // The creature's own sounds, resolved off the prefab: alerted effects, the idle sound as the
        // howl, and the bite's start and trigger effects. The vanilla bank is opt-in.

        public static GameObject[] AlertSounds()
            => MountainConfig.WolfVanillaSounds.Value && Look() ? alert : null;

        /// <summary>
        /// Null means the vanilla bank is not in use. A non-null array may still be empty.
        /// </summary>
        public static GameObject[] BiteSounds()
            => MountainConfig.WolfVanillaSounds.Value && Look() ? bite : null;

        public static GameObject[] HowlSounds()
            => MountainConfig.WolfVanillaSounds.Value && Look() ? howl : null;

        // No run bank is taken from the vanilla wolf: an empty one when its sounds are wanted, none
        // otherwise.
        public static GameObject[] RunSounds()
			=> MountainConfig.WolfVanillaSounds.Value ? new GameObject[0] : null;

		// Prepares the wolf up front, with the template's parts destroyed at once.
		public static void Prewarm()
        {
            // This takes effect only if Look has not run yet. Once Look has run, it never resolves
            // again.
            _prewarming = true;
            try
            {
                Look();
            }
            catch (Exception e)
            {
                // Look marks itself done before its work, so a failure here is not retried.
                Log.Warn("Spirit Howl: preparing the vanilla wolf failed: " + e.Message);
            }
            finally
            {
                _prewarming = false;
            }
        }

        // The vanilla wolf, and everything the spirit works off: the run speed, the bite animation and
        // the creature's own sounds. Resolved once and cached as templates.
        private static bool Look()
        {
            if (looked)
            {
                // Later calls succeed if either the look or the alert sounds came through.
                return template != null || alert != null;
            }
            // Set first, so a missing prefab or a throw is not retried on every call.
            looked = true;

            GameObject prefab = SpellFx.Vanilla("Wolf");
            if (prefab == null)
            {
                Log.Warn("Spirit Howl: vanilla Wolf prefab not found, using the spirit look and sounds");
                return false;
            }

            Character character = prefab.GetComponent<Character>();
            if (character != null && character.m_runSpeed > 0.5f)
            {
                runSpeed = character.m_runSpeed;
            }

            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            alert = Sounds(ai != null ? ai.m_alertedEffects : null);
            howl  = Sounds(ai != null ? ai.m_idleSound : null);

            List<GameObject> biteSounds = new List<GameObject>();
            Humanoid wolf = prefab.GetComponent<Humanoid>();
            if (wolf != null && wolf.m_defaultItems != null)
            {
                foreach (GameObject item in wolf.m_defaultItems)
                {
                    ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                    if (drop == null)
                    {
                        continue;
                    }
                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    // The bite trigger comes from the first default item that has an attack
                    // animation. Bite sounds come from the first item that yields any sound.
                    if (string.IsNullOrEmpty(biteTrigger) && shared.m_attack != null
                        && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation))
                    {
                        biteTrigger = shared.m_attack.m_attackAnimation;
                    }
                    if (biteSounds.Count == 0)
                    {
                        biteSounds.AddRange(Sounds(shared.m_startEffect));
                        biteSounds.AddRange(Sounds(shared.m_triggerEffect));
                    }
                }
            }
            bite = biteSounds.ToArray();
            // Sounds never returns null, so this is safe. A wolf with no idle sound howls with its
            // alert sounds.
            if (howl.Length == 0)
            {
                howl = alert;
            }

            // The child named Visual is preferred. Otherwise the object holding the animator is
            // used.
            Transform visual = prefab.transform.Find("Visual");
            if (visual == null)
            {
                Animator a = prefab.GetComponentInChildren<Animator>(true);
                if (a != null)
                {
                    visual = a.transform;
                }
            }
            if (visual != null)
            {
                template = MakeTemplate(visual.gameObject, prefab.transform.localScale);
            }

            Log.Verbose($"Spirit Howl: vanilla wolf look {(template != null ? "ready" : "missing")}, "
                + $"run speed {runSpeed:0.#}, bite animation '{biteTrigger}', "
                + $"sounds alert {Names(alert)}, bite {Names(bite)}, howl {Names(howl)}");
            // True even when the template could not be built.
            return true;
        }

        // Only the sound prefabs: an effect with particles, or with no audio source, is left out.
        private static GameObject[] Sounds(EffectList list)
        {
            List<GameObject> sounds = new List<GameObject>();
            if (list?.m_effectPrefabs == null)
            {
                return sounds.ToArray();
            }
            foreach (EffectList.EffectData e in list.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || e.m_prefab == null)
                {
                    continue;
                }
                // Effects that carry any particle system are dropped, even if they also play
                // audio.
                if (e.m_prefab.GetComponentInChildren<AudioSource>(true) == null
                    || e.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null)
                {
                    continue;
                }
                sounds.Add(e.m_prefab);
            }
            return sounds.ToArray();
        }

        private static string Names(GameObject[] g)
        {
            if (g == null || g.Length == 0)
            {
                return "(none)";
            }
            List<string> names = new List<string>();
            foreach (GameObject o in g)
            {
                // Entries are never null here, because Sounds filters them out.
                names.Add(o.name);
            }
            return string.Join("+", names);
        }

        // Destroys the ghost materials along with the copy.
        private class GhostMaterials : MonoBehaviour
        {
            public List<Material> Materials;

            private void OnDestroy()
            {
                if (Materials == null)
                {
                    return;
                }
                foreach (Material m in Materials)
                {
                    if (m != null)
                    {
                        Object.Destroy(m);
                    }
                }
            }
        }

        private static bool looked;
        private static GameObject template;
        // Spawns wait until a frame after preparing, so the deferred destroys have gone through.
        private static int readyFrame;

        // What the spirit takes from the vanilla wolf: its speed, and its bite animation.
        private static float runSpeed = 7f;
        private static string biteTrigger;
        private static GameObject[] alert, bite, howl;
        private static bool _prewarming;

        private static readonly Color Tint = new Color(0.72f, 0.86f, 1f);
    }

    /// <summary>A vanilla wolf with nothing but its look and rig, carried by the spirit: no brain, no
    /// bite of its own, no colliders. Off if its copy will not build -- the spirit keeps its own
    /// look.</summary>
    internal class SpiritWolfLook : MonoBehaviour
    {
        private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");

        private Animator _anim;
        private bool _hasForward;
        private bool _hasOnGround;
        private bool _hasBite;

        private GameObject _spirit;
        private float _age;
        private bool _tried;

        private void Start()
        {
            // The spirit's own look is built first, so it remains if the wolf never comes.
            _spirit = SpellFx.BuildLocal("spirithowl_wolf", transform);
            TrySpawn();
        }

        private void TrySpawn()
        {
            // There is a single attempt. Turning the look off in config also counts as done.
            if (_tried || !MountainConfig.WolfVanillaLook.Value)
            {
                _tried = true;
                return;
            }
            if (!WolfKit.Ready)
            {
                // The component waits about 0.3 s for the template, then keeps the spirit look for
                // good.
                if (_age > 0.3f)
                {
                    _tried = true;
                }
                return;
            }
            // Marked before spawning, so a null spawn is not retried every frame.
            _tried = true;
            _anim = WolfKit.Spawn(transform, MountainConfig.WolfOpacity.Value);
            if (_anim == null)
            {
                return;
            }

            // The spirit's own look gives way to the wolf: its renderers off, bar its particles and
            // trails when the mist is wanted.
            bool mist = MountainConfig.WolfSpiritMist.Value;
            // The spirit's renderers are hidden only after the wolf copy exists.
            foreach (Renderer r in _spirit.GetComponentsInChildren<Renderer>(true))
            {
                if (mist && (r is ParticleSystemRenderer || r is TrailRenderer))
                {
                    continue;
                }
                r.enabled = false;
            }
            // Without the mist, the spirit's lights dim.
            if (!mist)
            {
                foreach (Light l in _spirit.GetComponentsInChildren<Light>(true))
                {
                    // Runs once per look, so a light of intensity 2 ends at 1.2.
                    l.intensity *= 0.6f;
                }
            }
            // A legacy animation would fight the animator over the bone transforms.
            foreach (Animation a in _spirit.GetComponentsInChildren<Animation>(true))
            {
                a.enabled = false;
            }

            string bite = WolfKit.BiteTrigger;
            // Only parameters the controller really has, with the expected type, are driven later.
            foreach (AnimatorControllerParameter param in _anim.parameters)
            {
                if (param.nameHash == ForwardSpeed && param.type == AnimatorControllerParameterType.Float)
                {
                    _hasForward = true;
                }
                if (param.name == "onGround" && param.type == AnimatorControllerParameterType.Bool)
                {
                    _hasOnGround = true;
                }
                if (!string.IsNullOrEmpty(bite) && param.name == bite
                    && param.type == AnimatorControllerParameterType.Trigger)
                {
                    _hasBite = true;
                }
            }

            // The pack runs faster than the wolf's own gait; the animation speeds to meet it. The
            // config is the way to make the stride look right for a given pace.
            float source = WolfKit.RunSpeed;
            // The pack speed over the wolf's gait sets the rate, kept within 0.8 to 1.8. A speed
            // of 10 over 7 gives 1.43; a speed of 4 clamps to 0.8. The Max keeps a tiny source
            // speed from blowing it up.
            _anim.speed = Mathf.Clamp(MountainConfig.HowlSpeed.Value / Mathf.Max(1f, source), 0.8f, 1.8f)
                * MountainConfig.WolfRunAnimSpeed.Value;
            Drive();
        }

        private void Update()
        {
            _age += Time.deltaTime;
            if (!_tried)
            {
                TrySpawn();
            }
            if (_anim != null)
            {
                Drive();
            }
        }

        private void Drive()
        {
            if (_hasForward)
            {
                // This is always the wolf's run speed, not the actual motion, so the rig stays in
                // its run gait.
                _anim.SetFloat(ForwardSpeed, WolfKit.RunSpeed);
            }
            if (_hasOnGround)
            {
                _anim.SetBool("onGround", true);
            }
        }

        // A bite on the wolf's own trigger, when the rig has one and lunges are on.
        public void Lunge()
        {
            if (_anim != null && _hasBite && MountainConfig.WolfLunge.Value)
            {
                _anim.SetTrigger(WolfKit.BiteTrigger);
            }
        }
    }
}
