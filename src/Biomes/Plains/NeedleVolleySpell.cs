/*
 * Fires a volley of needle bolts, one every interval, each scheduled through Later.Run and sent
 * from wherever the caster has moved by then. With 5 needles and a 0.1 s interval, bolts leave at
 * 0, 0.1, 0.2, 0.3 and 0.4 s. Damage and hit handling belong to each NeedleBolt.
 */
using UnityEngine;
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using TelneNia.Util;

namespace TelneNia.Biomes.Plains
{
    internal class NeedleVolleySpell : Spell
    {
        public NeedleVolleySpell()
        {
            Id = "plains_needlevolley";
            Name = "$magic_spell_needlevolley";
            Eitr = 10f;
            Skill = Skills.SkillType.ElementalMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 1.5f;
        }

        public override void Cast(CastContext ctx)
        {
            Humanoid caster = ctx.Caster;
            float power = ctx.Power;
            Vector3 origin = ctx.Origin;
            Vector3 aim = ctx.Aim;
            Vector3 start = caster.transform.position;

            int count = PlainsConfig.NeedleCount.Value;
            float interval = PlainsConfig.NeedleInterval.Value;
            float spread = PlainsConfig.NeedleSpread.Value;

            SpellFx.Burst("needlevolley_cast", origin, Quaternion.LookRotation(aim));

            // The first bolt flies where they aimed; the rest spread a touch on
            // either side. Each is spawned at the cast origin, moved forward by
            // however far the caster has moved since the cast.
            for (int i = 0; i < count; i++)
            {
                // Copies the loop index, so each delayed delegate keeps its own number.
                int n = i;
                Later.Run(interval * n, delegate ()
                {
                    // Bolts still queued when the caster dies or is removed are not fired.
                    if (caster == null || caster.IsDead())
                        return;
                    // If the caster has moved 2 m forward since the cast, the bolt spawns 2 m
                    // ahead of the original origin.
                    Vector3 from = origin + (caster.transform.position - start);
                    Vector3 dir = n == 0
                        ? aim
                        : Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * aim;
                    GameObject bolt = UnityEngine.Object.Instantiate(PlainsSpells.BoltPrefab, from, Quaternion.LookRotation(dir));
                    bolt.GetComponent<NeedleBolt>().Init(caster, power, dir);
                });
            }
        }
    }
}
