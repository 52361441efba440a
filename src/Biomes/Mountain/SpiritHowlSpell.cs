/*
 * Spirit Howl is a BloodMagic spell. Casting it plays the cast effect and spawns a spirit wolf
 * just ahead of the caster, giving it the caster, the cast power and the flat aim direction.
 */
using TelneNia.Biomes.BlackForest;
using TelneNia.Fx;
using TelneNia.Spells;
using UnityEngine;

namespace TelneNia.Biomes.Mountain
{
    internal class SpiritHowlSpell : Spell
    {
        public SpiritHowlSpell()
        {
            Id = "mountain_spirithowl";
            Name = "$magic_spell_spirithowl";
            // These defaults are overwritten by MountainConfig through the live callback in
            // MountainSpells.
            Eitr = 12f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 2.5f;
        }

        public override void Cast(CastContext ctx)
        {
            Vector3 dir = ctx.FlatAim;
            SpellFx.Burst("spirithowl_cast", ctx.Origin, Quaternion.LookRotation(ctx.Aim));
            // The spawn point is 0.8 m ahead along the flat aim, passed through
            // BlackForestSpells.Floor with 1.5 and 4. The wolf is then rotated to face the aim.
            Vector3 at = BlackForestSpells.Floor(ctx.Caster.transform.position + dir * 0.8f, 1.5f, 4f);
            Object.Instantiate(MountainSpells.WolfPrefab, at, Quaternion.LookRotation(dir)).GetComponent<SpiritWolf>().Init(ctx.Caster, ctx.Power, dir);
        }
    }
}
