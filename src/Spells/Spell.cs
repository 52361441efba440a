namespace TelneNia.Spells;

/// <summary>A spell: its data, and Cast, which runs its effect once.</summary>
internal abstract class Spell
{
    /// <summary>Biome prefix plus name, e.g. "meadows_hartsbound". No commas: the Grimoire stores ids joined by commas.</summary>
    public string Id { get; protected set; }
    /// <summary>A text token such as "$magic_spell_hartsbound".</summary>
    public string Name { get; protected set; }
    // Both are written live from the config.
    public float Eitr { get; set; }
    public float GrimoireCooldown { get; set; }
    public Skills.SkillType Skill { get; protected set; }
    /// <summary>The cast animation a Grimoire cast plays.</summary>
    public string Animation { get; protected set; }

    public abstract void Cast(CastContext ctx);
}
