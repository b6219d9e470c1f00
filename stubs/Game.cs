// Stand-in for the game: its item registry and items, the player with money, hotbar, health and
// stamina, input, interactables and notifications, and the content the mod works on, made in code:
// the menu scene and a world scene with a small Taco Ticklers. GameHost plays the engine's part of
// booting, loading scenes and running frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.Core;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Equipping;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.UI;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Il2CppScheduleOne.DevUtilities
{
    /// <summary>The one live instance of T, found in the loaded objects.</summary>
    public class Singleton<T> : MonoBehaviour where T : Component
    {
        public static T Instance => FindObjectOfType<T>();
        public static bool InstanceExists => Instance != null;
    }

    public class NetworkSingleton<T> : Singleton<T> where T : Component { }
    public class PlayerSingleton<T> : Singleton<T> where T : Component { }
}

namespace Il2CppScheduleOne.Core
{
    public enum ELegalStatus { Legal }
}

namespace Il2CppScheduleOne.Core.Items.Framework
{
    public enum EItemCategory { Tools, Consumable }
}

namespace Il2CppScheduleOne.Equipping
{
    public class Equippable : MonoBehaviour { }
}

namespace Il2CppScheduleOne.Storage
{
    public class StoredItem : MonoBehaviour { }
}

namespace Il2CppScheduleOne.ItemFramework
{
    public class ItemDefinition : ScriptableObject
    {
        public string ID, Name, Description;
        public Sprite Icon;
        public EItemCategory Category;
        public int StackLimit = 10;
        public ELegalStatus legalStatus;
        public Equippable Equippable;

        public ItemInstance GetDefaultInstance(int quantity) => new() { Definition = this, Quantity = quantity };
    }

    public class StorableItemDefinition : ItemDefinition
    {
        public float BasePurchasePrice, ResellMultiplier = 0.5f;
        public bool RequiresLevelToPurchase;
        public GameObject StationItem;
        public StoredItem StoredItem;
    }

    /// <summary>A storable item with behaviour of its own.</summary>
    public class CashDefinition : StorableItemDefinition { }

    public class ItemInstance
    {
        public ItemDefinition Definition;
        public int Quantity;
        public string ID => Definition.ID;
    }
}

namespace Il2CppScheduleOne.Money
{
    public class MoneyManager : NetworkSingleton<MoneyManager>
    {
        public float cashBalance = 50f;
        public void ChangeCashBalance(float change, bool visualizeChange = true, bool playCashSound = false) => cashBalance += change;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public class Player : MonoBehaviour
    {
        public static Player Local => FindObjectOfType<Player>();
        public readonly PlayerHealth Health = new();
    }

    public class PlayerHealth
    {
        public const float MaxHealth = 100f;
        public float CurrentHealth = 50f;
        public void RecoverHealth(float amount) => CurrentHealth = Mathf.Min(MaxHealth, CurrentHealth + amount);
    }

    public class PlayerMovement : PlayerSingleton<PlayerMovement>
    {
        public float CurrentStamina = 50f;
        public void ChangeStamina(float change, bool notify = true) => CurrentStamina = Math.Clamp(CurrentStamina + change, 0f, 100f);
    }

    public class HotbarSlot
    {
        public ItemInstance ItemInstance;

        public void ChangeQuantity(int change, bool network = false)
        {
            ItemInstance.Quantity += change;
            if (ItemInstance.Quantity <= 0) ItemInstance = null;
        }
    }

    public class PlayerInventory : PlayerSingleton<PlayerInventory>
    {
        public readonly List<HotbarSlot> hotbarSlots = Enumerable.Range(0, 8).Select(_ => new HotbarSlot()).ToList();
        public HotbarSlot equippedSlot;
        public Equippable Equippable;
        public ItemInstance EquippedItem => equippedSlot?.ItemInstance;

        /// <summary>A stack of the same item with room, else an empty slot.</summary>
        private HotbarSlot SlotFor(ItemInstance item, int quantity)
            => hotbarSlots.FirstOrDefault(s => s.ItemInstance?.ID == item.ID && s.ItemInstance.Quantity + quantity <= item.Definition.StackLimit)
               ?? hotbarSlots.FirstOrDefault(s => s.ItemInstance == null);

        public bool CanItemFitInInventory(ItemInstance item, int quantity = 1) => SlotFor(item, quantity) != null;

        public void AddItemToInventory(ItemInstance item)
        {
            var slot = SlotFor(item, item.Quantity);
            if (slot.ItemInstance == null) slot.ItemInstance = item;
            else slot.ItemInstance.Quantity += item.Quantity;
        }

        /// <summary>Holds the slot's item: its Equippable is made under the camera.</summary>
        public void Equip(int index)
        {
            if (Equippable != null) Object.Destroy(Equippable.gameObject);
            equippedSlot = hotbarSlots[index];
            var prefab = EquippedItem?.Definition.Equippable;
            Equippable = prefab != null ? Object.Instantiate(prefab.gameObject, Camera.main.transform, false).GetComponent<Equippable>() : null;
        }
    }
}

namespace Il2CppScheduleOne.Interaction
{
    public class InteractableObject : MonoBehaviour
    {
        public string Message;
        public float MaxInteractionRange = 5f;
        public readonly UnityEvent onInteractStart = new();
        public void SetMessage(string message) => Message = message;
        /// <summary>The player uses it.</summary>
        public void StartInteract() => onInteractStart.Invoke();
    }
}

namespace Il2CppScheduleOne.UI
{
    public class NotificationsManager : Singleton<NotificationsManager>
    {
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f)
            => Console.WriteLine($"[notification] {title}: {subtitle}");
    }
}

namespace Il2CppScheduleOne
{
    public class GameInput
    {
        public enum ButtonCode { PrimaryClick }
        internal static ButtonCode? s_down;
        public static bool GetButtonDown(ButtonCode button) => s_down == button;
    }

    public class Registry : Singleton<Registry>
    {
        private readonly List<ItemDefinition> _items = new();
        private int _vanilla;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => _vanilla = _items.Count;

        /// <summary>Drops every item added after Start.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveRuntimeItems() => _items.RemoveRange(_vanilla, _items.Count - _vanilla);

        public void AddToRegistry(ItemDefinition item) => _items.Add(item);
        public ItemDefinition _GetItem(string id, bool warnIfNonExistent = true) => _items.FirstOrDefault(i => i.ID == id);
        public List<ItemDefinition> GetAllItems() => _items.ToList();
        public static bool ItemExists(string id) => Instance._GetItem(id, false) != null;
    }

    /// <summary>The engine's part: boot, scene loads and frames.</summary>
    public static class GameHost
    {
        private static readonly Mesh Block = new() { name = "block", vertices = new[] { Vector3.zero, new Vector3(0.2f, 0.05f, 0.05f) } };

        /// <summary>The managers kept across scenes, the vanilla items, then the registry's Start.</summary>
        public static void Boot()
        {
            var managers = new GameObject("Managers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<NotificationsManager>();
            var registry = managers.AddComponent<Registry>();
            registry.AddToRegistry(new CashDefinition { name = "cash", ID = "cash", Name = "Cash", StackLimit = 1000 });
            var banana = new StorableItemDefinition { name = "banana", ID = "banana", Name = "Banana", StackLimit = 20 };
            banana.Equippable = Prefab<Equippable>("banana_Equippable", new Vector3(0.25f, -0.2f, 0.45f));
            banana.StoredItem = Prefab<StoredItem>("banana_Stored", Vector3.zero);
            registry.AddToRegistry(banana);
            registry.Start();
        }

        public static void LoadMenu()
        {
            Registry.Instance.RemoveRuntimeItems();
            SceneManager.LoadScene(0, "Menu", () => Cursor.lockState = CursorLockMode.None);
        }

        public static void LoadWorld() => SceneManager.LoadScene(1, "Main", () =>
        {
            var business = Child(Child(null, "@Businesses"), "Taco Ticklers");
            business.position = new Vector3(-30f, 0f, 70f);
            var shop = Child(business, "fastfoodrestaurant");
            shop.gameObject.AddComponent<LODGroup>();
            Piece(Child(shop, "Sign"), "Panel", "sign");
            Piece(shop, "Pole", "metal");
            Piece(Child(shop, "Billboard"), "Quad", "billboard (Instance)");
            Piece(shop, "Rack", "metal");
            Piece(shop, "SideRoof", "fast food door mat");
            Piece(shop, "Column", "brick reddish salmon", "concrete_browngrey light");
            Piece(Child(shop, "Front"), "BigWindow", "fast food door mat", "glass");
            Piece(shop, "DoorWall", "concrete washed yellow (Instance)", "concrete_browngrey light", "wood washed yellow");
            Piece(shop, "InnerWalls", "wood washed yellow", "brick reddish salmon");
            Piece(shop, "Bench", "brick reddish salmon", "fast food door mat");
            Piece(shop, "Foundation", "small tile dirty white", "wood planks light brown mat");
            Piece(business, "TV", "screen");
            Piece(business, "Fast Food Booth", "leather");
            var door = Child(business, "Door").gameObject;
            door.layer = 11;
            door.AddComponent<InteractableObject>().SetMessage("Open door");

            var player = Child(null, "Player");
            player.position = new Vector3(-30.7f, 0f, 72f);
            player.gameObject.AddComponent<Player>();
            player.gameObject.AddComponent<PlayerInventory>();
            player.gameObject.AddComponent<PlayerMovement>();
            var camera = Child(player, "Camera");
            camera.localPosition = new Vector3(0f, 1.7f, 0f);
            camera.gameObject.AddComponent<Camera>();
            new GameObject("Money").AddComponent<MoneyManager>();
            Cursor.lockState = CursorLockMode.Locked;
        });

        /// <summary>One frame of 50 ms; with click, the primary button goes down in it.</summary>
        public static void Frame(bool click = false)
        {
            Time.deltaTime = 0.05f;
            GameInput.s_down = click ? GameInput.ButtonCode.PrimaryClick : null;
            Loader.Update();
            GameInput.s_down = null;
        }

        private static Transform Child(Transform parent, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>A child with a mesh and a renderer holding materials of these names.</summary>
        private static Transform Piece(Transform parent, string name, params string[] materials)
        {
            var t = Child(parent, name);
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = Block;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material(Shader.Find("Lit")) { name = m }).ToArray();
            return t;
        }

        /// <summary>An item's model asset, kept across scenes.</summary>
        private static T Prefab<T>(string name, Vector3 at) where T : Component, new()
        {
            var t = Child(null, name);
            Object.DontDestroyOnLoad(t.gameObject);
            t.localPosition = at;
            Piece(t, "Model", "banana");
            return t.gameObject.AddComponent<T>();
        }
    }
}
