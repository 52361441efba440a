namespace TelneNia.Spells;

/// <summary>The [Balance] Profile setting; the names are stored in the settings file as written.</summary>
internal enum BalanceProfile
{
    Auto,
    Vanilla,
    POV,
}
