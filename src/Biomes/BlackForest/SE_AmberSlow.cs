using TelneNia.Fx;
using UnityEngine;

namespace TelneNia.Biomes.BlackForest;

/// <summary>
/// Amber slow status effect: applied instead of the entomb to a target that cannot be entombed.
/// </summary>
internal class SE_AmberSlow : SE_Stats
{
    /// <summary>Seconds of slow (config).</summary>
    public static float Duration => BlackForestConfig.SlowDuration.Value;
    private GameObject _ooze;

    /// <summary>Attaches the slow ooze fx to the character.</summary>
    public override void Setup(Character character)
    {
        base.Setup(character);
        // The ooze is scaled to the body height, at least 0.6, and lasts 1 s beyond the slow. Stop
        // removes it early if the slow ends first.
        _ooze = SpellFx.Burst("amberentomb_slow", character.transform.position,
            Quaternion.identity, Mathf.Max(0.6f, character.GetHeight()), Duration + 1f, character);
    }

    /// <summary>Destroys the ooze fx.</summary>
    public override void Stop()
    {
        base.Stop();
        BlackForestSpells.Kill(_ooze); _ooze = null;
    }
}
