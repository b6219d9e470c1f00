// The start: plays the host's part. Loads the mod through the stand-in loader, boots the stand-in game
// in the current folder, loads the menu and the world, then does each action as the player would.
using System;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;

// The mod is loaded, patched and initialized before the game boots. The menu and the world then
// load in the order a player meets them.
Loader.Load(typeof(VelreLix.TacoBellMod).Assembly);
GameHost.Boot();
GameHost.LoadMenu();
GameHost.LoadWorld();
// Two 50 ms frames run the mod's OnUpdate and coroutines in the fresh world before any action.
Frames(2);

// Each argument is one action. "cash" takes the next argument as the new balance and skips over
// it.
for (var i = 0; i < args.Length; i++)
{
    Console.WriteLine("> " + args[i]);
    var inventory = PlayerSingleton<PlayerInventory>.Instance;
    switch (args[i])
    {
        case "cash": NetworkSingleton<MoneyManager>.Instance.cashBalance = float.Parse(args[++i]); break;
        case "order": GameObject.Find("VelreLix_World/TB_OrderCounter").GetComponent<InteractableObject>().StartInteract(); break;
        case "fill":
            // Adds one banana at a time until none fits. An empty hotbar of the stub's 8 slots,
            // with a stack limit of 20, takes 160.
            var banana = Registry.Instance._GetItem("banana", false);
            while (inventory.CanItemFitInInventory(banana.GetDefaultInstance(1), 1)) inventory.AddItemToInventory(banana.GetDefaultInstance(1));
            break;
        case "eat":
        case "switch":
            var slot = inventory.hotbarSlots.FindIndex(s => s.ItemInstance?.ID == "crunchytaco");
            if (slot < 0) { Console.WriteLine("no taco to hold"); break; }
            inventory.Equip(slot);
            GameHost.Frame(click: true);
            // For "switch", the next slot is held after 5 frames (0.25 s), wrapping from the last
            // slot back to slot 0.
            if (args[i] == "switch") { Frames(5); inventory.Equip((slot + 1) % inventory.hotbarSlots.Count); }
            // 60 frames are 3 s of game time.
            Frames(60);
            break;
        case "menu": GameHost.LoadMenu(); Frames(2); break;
        case "world": GameHost.LoadWorld(); Frames(2); break;
        case "look":
            // Lists renderers under both roots, inactive ones included. A root that is not found
            // yields an empty list.
            foreach (var root in new[] { "@Businesses/Taco Ticklers", "VelreLix_World" })
                foreach (var r in GameObject.Find(root)?.GetComponentsInChildren<Renderer>(true) ?? new())
                    Console.WriteLine($"  {Path(r.transform)} enabled={r.enabled} [{string.Join("; ", r.sharedMaterials.Select(m => m.ToString()))}]");
            break;
        default: Console.WriteLine("unknown action: " + args[i]); break;
    }
    State();
}

static void Frames(int n)
{
    for (var i = 0; i < n; i++) GameHost.Frame();
}

static string Path(Transform t) => t.parent is null ? t.name : Path(t.parent) + "/" + t.name;

static void State()
{
    var inventory = PlayerSingleton<PlayerInventory>.Instance;
    // Loading the menu removes the player made by LoadWorld, so there is nothing to report.
    if (inventory == null) { Console.WriteLine("  (no player in this scene)"); return; }
    var hotbar = string.Join(", ", inventory.hotbarSlots.Where(s => s.ItemInstance != null).Select(s => $"{s.ItemInstance.ID} x{s.ItemInstance.Quantity}"));
    Console.WriteLine($"  cash ${NetworkSingleton<MoneyManager>.Instance.cashBalance} | hotbar: {hotbar} | " +
        $"health {Player.Local.Health.CurrentHealth} | stamina {PlayerSingleton<PlayerMovement>.Instance.CurrentStamina}");
}
