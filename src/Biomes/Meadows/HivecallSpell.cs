using System;
using UnityEngine;
using TelneNia.Fx;
using TelneNia.Spells;

namespace TelneNia.Biomes.Meadows
{
    /// <summary>
    /// Hivecall: fling a hive of angry bees along the aim. Blood magic, the hive coming out of you.
    /// </summary>
    internal class HivecallSpell : Spell
    {
        public HivecallSpell()
        {
            Id = "meadows_hivecall";
            Name = "$magic_spell_hivecall";
            Eitr = 30f;
            Skill = Skills.SkillType.BloodMagic;
            Animation = "staff_fireball";
            GrimoireCooldown = 8f;
        }

        public override void Cast(CastContext ctx)
        {
            SpellFx.Burst("hivecall_cast", ctx.Origin, Quaternion.identity, 1f, 2f);
            // The hive spawns 0.6 m along the aim. Its rotation uses the flat aim, while Init gets
            // the full aim. The Hive prefab must carry HiveBomb, or Init is called on null.
            GameObject go = UnityEngine.Object.Instantiate(MeadowsSpells.Hive, ctx.Origin + ctx.Aim * 0.6f, Quaternion.LookRotation(ctx.FlatAim));
            go.GetComponent<HiveBomb>().Init(ctx.Caster, ctx.Power, ctx.Aim);
        }
    }
}
