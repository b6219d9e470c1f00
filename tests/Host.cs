/*
 * Boots the game once with the mod loaded and sends all console output into one growing buffer,
 * which the tests read as their log. The static constructor runs on the first use of any member,
 * so all test classes share that one boot and that one log. Parallel test runs are turned off for
 * the assembly because the tests change this shared state. A test takes Mark before it acts and
 * reads LogSince(mark) to see only the output that came after.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using VelreLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One run of the stand-in game with the mod loaded, as the example starts it.</summary>
internal static class Host
{
    private static readonly StringWriter s_out = new();

    static Host()
    {
        // Redirected before the mod is loaded, so the load message is captured; the load test
        // checks for it in the full log.
        Console.SetOut(s_out);
        // Read before any model loads, so the lit materials show it.
        Settings("SignBrightness = 2.0");
        Loader.Load(typeof(TacoBellMod).Assembly);
        GameHost.Boot();
        GameHost.LoadMenu();
        // Resets the settings to defaults for the tests, while the brightness read during the load
        // stays in effect.
        Settings("");
    }

    public static int Mark => s_out.ToString().Length;
    /// <summary>
    /// The slice runs from the offset onward: a mark taken at 120 characters, with 150 characters
    /// now logged, returns the last 30.
    /// </summary>
    public static string LogSince(int mark) => s_out.ToString()[mark..];
    public static string Log => LogSince(0);
    public static PlayerInventory Inventory => PlayerSingleton<PlayerInventory>.Instance;
    public static MoneyManager Money => NetworkSingleton<MoneyManager>.Instance;
    public static (float, float, float) CashHealthStamina
        => (Money.cashBalance, Player.Local.Health.CurrentHealth, PlayerSingleton<PlayerMovement>.Instance.CurrentStamina);

    /// <summary>
    /// Each call rewrites the whole file, so keys from an earlier call are dropped; an empty string
    /// leaves only the section header.
    /// </summary>
    public static void Settings(string toml)
    {
        Directory.CreateDirectory("UserData");
        File.WriteAllText(MelonPreferences.FilePath, "[VelreLix]\n" + toml + "\n");
        MelonPreferences.Load();
    }

    public static void World()
    {
        GameHost.LoadWorld();
        Frames(2);
    }

    public static void Frames(int n)
    {
        for (var i = 0; i < n; i++) GameHost.Frame();
    }

    public static InteractableObject[] Counters()
        => GameObject.Find("VelreLix_World").GetComponentsInChildren<InteractableObject>(true).ToArray();
}
