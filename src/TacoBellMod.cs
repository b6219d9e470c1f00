using System;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(VelreLix.TacoBellMod), "Zaldeno-TacoBell", "1.0.0", "Zaldeno")]

namespace VelreLix;

/// <summary>
/// Taco Ticklers becomes a Taco Bell, and you can order a Crunchy Taco at the
/// registers. Outside the menu scene, every frame builds the restaurant once
/// and advances the taco eating.
/// </summary>
public class TacoBellMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static TacoBellConfig Cfg;

    /// <summary>
    /// One instance for the whole run, so the pointer guard holds across scenes.
    /// </summary>
    private readonly Restaurant _restaurant = new();
    private bool _inWorld;

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        Cfg = new TacoBellConfig();
        Log.Msg("Zaldeno-TacoBell loaded. Taco Ticklers is a Taco Bell now: " +
            "order a Crunchy Taco at the registers (or: give crunchytaco).");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // Called on both load and initialize so the item exists however early a scene uses it.
        TacoItem.EnsureRegistered();
        _restaurant.OnSceneChange();
        // Updates stop until initialization decides whether this scene is the world.
        _inWorld = false;
    }

    public override void OnSceneWasInitialized(int buildIndex, string sceneName)
    {
        TacoItem.EnsureRegistered();
        // Every scene except "Menu" counts as the world.
        _inWorld = sceneName != "Menu";
    }

    public override void OnUpdate()
    {
        if (!_inWorld) return;
        try
        {
            _restaurant.Tick();
            TacoEating.Tick();
        }
        catch (Exception ex) { Verbose("Update failed: " + ex.Message); }
    }

    internal static void Verbose(string msg)
    {
        // Cfg can still be null before OnInitializeMelon; the pattern then counts as false.
        if (Cfg is { VerboseLogging.Value: true }) Log.Msg("[verbose] " + msg);
    }
}
