/*
 * A single MelonLoader preferences category is created in the constructor, along with seven typed
 * entries. Each entry gets a key, a default, a display name and a description. Other code reads an
 * entry's Value at the moment it needs it.
 */
using MelonLoader;

namespace VelreLix;

/// <summary>
/// All settings sit in the "VelreLix" preferences category; the entry keys are what the saved file
/// stores, so renaming one drops what the user had set.
/// </summary>
internal sealed class TacoBellConfig
{
    /// <summary>
    /// When false, Build skips repainting, models and colliders but still adds the order counters.
    /// </summary>
    public readonly MelonPreferences_Entry<bool> Restyle;
    /// <summary>
    /// This is read only inside the restyling branch, so it has no effect while Restyle is off.
    /// </summary>
    public readonly MelonPreferences_Entry<bool> RetroDiningRoom;
    public readonly MelonPreferences_Entry<float> SignBrightness;
    /// <summary>
    /// OrderCounter writes this into its prompt when each counter is attached. A counter already
    /// placed keeps the price it showed then.
    /// </summary>
    public readonly MelonPreferences_Entry<int> TacoPrice;
    public readonly MelonPreferences_Entry<float> HealthPerTaco;
    public readonly MelonPreferences_Entry<float> StaminaPerTaco;
    public readonly MelonPreferences_Entry<bool> VerboseLogging;

    public TacoBellConfig()
    {
        // The category identifier and its display name are the same string.
        var c = MelonPreferences.CreateCategory("VelreLix", "VelreLix");
        Restyle = c.CreateEntry("Restyle", true,
            "Restyle Taco Ticklers",
            "Turn Taco Ticklers into a Taco Bell: paint, tower, signs, pylon and menu boards. The ordering counter works either way.");
        RetroDiningRoom = c.CreateEntry("RetroDiningRoom", true,
            "Taco Bell interior",
            "The inside: white walls with pink, teal and purple bands, retro booths, a drink station, mauve tiles and a kitchen in the back. The laundering station and anything you placed are never touched.");
        SignBrightness = c.CreateEntry("SignBrightness", 1f,
            "Sign brightness", "Brightness of the lit signs and menu boards (0.6 - 2).");
        TacoPrice = c.CreateEntry("TacoPrice", 2,
            "Crunchy Taco price", "Cash price of a Crunchy Taco at the register.");
        HealthPerTaco = c.CreateEntry("HealthPerTaco", 15f,
            "Health per taco", "Health a taco restores when you finish eating it.");
        StaminaPerTaco = c.CreateEntry("StaminaPerTaco", 40f,
            "Stamina per taco", "Sprint stamina a taco gives back.");
        // This gates TacoBellMod.Verbose, which writes nothing while the value is false.
        VerboseLogging = c.CreateEntry("VerboseLogging", false,
            "Verbose logging", "Extra log lines for troubleshooting.");
    }
}
