using TelneNia.Fx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelneNia.Biomes.Mistlands
{
	/// <summary>The hood's effect: the mist cleared around the local player, and hits from mist
	/// creatures cut down.</summary>
    internal class SE_ClearSight : SE_Stats
    {
        private GameObject _clear;

        public override void Setup(Character character)
        {
            base.Setup(character);
            // Only the local player gets the demister. Other wearers get only the damage cut.
            if (character != null && character == Player.m_localPlayer)
            {
                _clear = ClearSight.MakeDemister(character.transform);
            }
        }

        public override void Stop()
        {
            base.Stop();
            if (_clear != null)
            {
                Object.Destroy(_clear);
            }
            // Cleared so that a second Stop does nothing.
            _clear = null;
        }

        // A hit from a mist creature is scaled down by the configured share.
        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (hit == null || attacker == null || !ClearSight.IsMistCreature(attacker))
            {
                return;
            }
            // A reduction of 0.3 leaves 70% of the hit. Values above 1 remove it entirely, and
            // negative values never raise it.
            hit.ApplyModifier(Mathf.Clamp01(1f - MistlandsConfig.SeekerReduction.Value));
        }
    }
}
